/*
 * Shows and drives an NPC storage window: a portrait panel on the left, and on the right tabs, a
 * search box, a scrolling item list with per-row Take buttons, and four bulk-action buttons. Item
 * data arrives from outside, either as a batch of pipe-separated rows bracketed by BeginItemUpdate
 * and EndItemUpdate or as a JSON array, and is kept in _allItems. ApplyFilters narrows that list
 * into _filteredItems by tab and search text. Update and Draw both work from _filteredItems and
 * must compute identical rectangles. Every clicked action becomes an MsgNpcReply sent through the
 * network manager for the NPC chosen in Show.
 */
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoGame.Framework.Utilities;
using Newtonsoft.Json;
using RenraDex.Core.Models.Items;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Implements IUiSurface explicitly at the bottom of the class. Update must run before Draw
    /// each frame because Draw only reads the hover flags Update sets. Initialize must be called
    /// before Show for portraits and icons to load.
    /// </summary>
    public class MaterialBankerWindow : IUiSurface
    {
        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;

        /// <summary>
        /// Layout constants in pixels. The window is the portrait panel plus the content column
        /// (160 + 420 = 580). The item list gets what is left of the 550 height after the title,
        /// tab, search and button areas: 550 - 40 - 32 - 30 - 95 = 353.
        /// </summary>
        private const int PortraitPanelWidth = 160;
        private const int ContentWidth = 420;
        private const int WindowWidth = 580;
        private const int WindowHeight = 550;
        private const int TitleBarHeight = 40;
        private const int TabBarHeight = 32;
        private const int SearchBarHeight = 30;
        private const int ItemRowHeight = 44;
        private const int ButtonAreaHeight = 95;
        private const int ScrollbarWidth = 10;
        private const int CloseButtonSize = 20;

        private bool _isVisible;
        private Vector2 _position;
        /// <summary>
        /// Set when a click lands on the window, so other UI can ignore it. Only
        /// ResetClickConsumedFlag clears it, so the owner has to call that once per frame.
        /// </summary>
        private bool _clickConsumedThisFrame;
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;
        private bool _isDragging;
        private Vector2 _dragOffset;

        private uint _npcUID;
        private uint _npcMesh;
        private Texture2D? _portraitTexture;
        private string _npcName = "";
        /// <summary>
        /// Decoded pixels and their size, written by the background portrait loader and turned into
        /// a texture on the next Update.
        /// </summary>
        private Color[]? _pendingPortraitPixels;
        private int _pendingPortraitWidth;
        private int _pendingPortraitHeight;
        /// <summary>
        /// Volatile so that the flag set by the loader task, written after the pixel array, is seen
        /// by Update on the game thread.
        /// </summary>
        private volatile bool _portraitReady;
        private GraphicsDevice? _graphicsDevice;
        private string? _contentRootPath;
        private ItemIconLoader? _iconLoader;
        private Func<string, Texture2D?>? _textureLoader;

        /// <summary>
        /// One stored entry, filled either by Json.NET from the property names given in the
        /// attributes or by AddItemFromPacket.
        /// </summary>
        public class MaterialBankItem
        {
            [Newtonsoft.Json.JsonProperty("ItemID")]
            public uint ItemID { get; set; }

            [Newtonsoft.Json.JsonProperty("Quantity")]
            public int Quantity { get; set; }

            [Newtonsoft.Json.JsonProperty("IsMaterial")]
            public bool IsMaterial { get; set; }

            [Newtonsoft.Json.JsonProperty("IsFood")]
            public bool IsFood { get; set; }

            [Newtonsoft.Json.JsonProperty("Name")]
            public string Name { get; set; } = "";
        }

        /// <summary>
        /// The numeric values double as tab indices, because Update casts the hovered tab index
        /// straight to this enum. They must stay in the same order as TabNames.
        /// </summary>
        private enum TabCategory
        {
            All = 0,
            Materials = 1,
            Food = 2
        }

        private static readonly string[] TabNames = { "All", "Materials", "Food" };
        private TabCategory _activeTab = TabCategory.All;
        private bool _searchFocused;
        private float _scrollOffset;
        private bool _depositAllHovered;
        private bool _withdrawAllHovered;
        private bool _backpackToBankHovered;
        private bool _bankToBackpackHovered;
        /// <summary>
        /// _allItems is the full server list; _filteredItems is what the list shows and what row
        /// indices refer to; _pendingItems collects rows between BeginItemUpdate and EndItemUpdate.
        /// </summary>
        private List<MaterialBankItem> _allItems = new();
        private List<MaterialBankItem> _filteredItems = new();
        private List<MaterialBankItem> _pendingItems = new();

        private string _searchText = "";
        /// <summary>
        /// Each hover index is -1 when nothing is hovered; otherwise it is an index into
        /// _filteredItems or TabNames.
        /// </summary>
        private int _hoveredItemIndex = -1;
        private int _hoveredWithdrawButton = -1;
        private int _hoveredTabIndex = -1;

        private bool _closeButtonHovered;

        public bool IsVisible => _isVisible;
        public bool ClickConsumedThisFrame => _clickConsumedThisFrame;
        public Vector2 Position
        {
            get => _position;
            set => _position = value;
        }

        public MaterialBankerWindow(NetworkManager networkManager, Theme theme)
        {
            _networkManager = networkManager;
            _theme = theme;
            _position = new Vector2(100, 100);
        }

        /// <summary>
        /// Stores the device and content root for later portrait loading, builds a texture-loading
        /// delegate, and sets up the item icon loader. Three sources are tried in turn: the mapping
        /// INI read through the content manager, the same INI as a file on disk, and finally a scan
        /// of the items folder.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
        {
            _graphicsDevice = graphicsDevice;
            _contentRootPath = contentRootPath;
            var textureLoader = new TextureLoader(graphicsDevice);

            // Tries the packed content system first and then a direct file. Any exception is
            // logged and turned into a null texture, so a missing icon never throws into the icon
            // loader.
            _textureLoader = path =>
            {
                try
                {
                    if (GameContentManager.IsInitialized)
                    {
                        var loadPath = path;
                        // Cuts everything up to and including the first "Content" segment so the
                        // path is relative to the content root. For example,
                        // "C:\Game\Content\items\a.png" becomes "items/a.png" once the slashes
                        // below are normalised.
                        if (path.Contains("Content"))
                        {
                            int contentIndex = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            loadPath = path.Substring(contentIndex + "Content".Length).TrimStart('\\', '/');
                        }
                        loadPath = loadPath.Replace('\\', '/');
                        var texture = textureLoader.LoadTextureFromContent(loadPath);
                        if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                    }
                    // Fallback when the content manager is not initialised or did not return a
                    // texture: loads the original, unstripped path.
                    if (Core.Content.ContentFile.Exists(path))
                    {
                        var texture = textureLoader.LoadTexture(path);
                        if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                    }
                }
                catch (Exception ex)
                {
                    Core.LogFile.Write($"[MaterialBankerWindow] Failed to load texture: {path} - {ex.Message}");
                }
                return null;
            };

            _iconLoader = new ItemIconLoader();

            // A non-null result means the mapping was found in the content manager's data, so the
            // disk checks below are skipped.
            var mappingIni = GameContentManager.ReadText("config/ItemMinIcon.ini");
            if (mappingIni != null)
            {
                _iconLoader.InitializeWithAniContent(mappingIni, contentRootPath, path => _textureLoader(path));
                Core.LogFile.Write("[MaterialBankerWindow] Initialized icon loader with INI from chunks");
            }
            else
            {
                string mappingFilePath = Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
                if (RenraDex.Core.Content.ContentFile.Exists(mappingFilePath))
                {
                    _iconLoader.InitializeWithAni(mappingFilePath, contentRootPath, path => _textureLoader(path));
                    Core.LogFile.Write($"[MaterialBankerWindow] Initialized icon loader with INI file: {mappingFilePath}");
                }
                else
                {
                    // Without any mapping file, icons come only from what the loader finds in the
                    // items directory.
                    string itemsPath = Path.Combine(contentRootPath, "items");
                    _iconLoader.Initialize(itemsPath, path => _textureLoader(path));
                    Core.LogFile.Write($"[MaterialBankerWindow] Initialized icon loader with directory scan (mapping file not found)");
                }
            }

            Core.LogFile.Write("[MaterialBankerWindow] Initialized");
        }

        /// <summary>
        /// Returns the top-left corner of the close button at the right edge of the content column:
        /// x = wx + 160 + 420 - 20 - 6 = wx + 554, y = wy + 8. Update uses it for hit-testing and
        /// Draw uses it for painting.
        /// </summary>
        private Rectangle GetCloseButtonRect()
        {
            int centerX = (int)_position.X + PortraitPanelWidth + ContentWidth - CloseButtonSize - 6;
            int centerY = (int)_position.Y + 8;
            return new Rectangle(centerX, centerY, CloseButtonSize, CloseButtonSize);
        }

        /// <summary>
        /// Opens the window for one NPC and resets scroll, search and tab. A null name falls back
        /// to "Material Banker". The item list itself is not requested here, so whatever is in
        /// _allItems is shown until new data arrives.
        /// </summary>
        public void Show(uint npcUID, uint npcMesh, string npcName)
        {
            _npcUID = npcUID;
            _npcMesh = npcMesh;
            _npcName = npcName ?? "Material Banker";
            _isVisible = true;
            _scrollOffset = 0;
            _searchText = "";
            _searchFocused = false;
            _activeTab = TabCategory.All;

            // The previous NPC's portrait is released, and any half-finished pending pixels are
            // dropped, before the new load starts.
            _portraitTexture?.Dispose();
            _portraitTexture = null;

            _portraitReady = false;
            _pendingPortraitPixels = null;
            // _contentRootPath is only set by Initialize, so without it the placeholder frame is
            // drawn instead of a portrait.
            if (_contentRootPath != null)
                LoadPortrait(npcMesh, _contentRootPath);

            ApplyFilters();

            SoundManager.Instance.PlayWindowOpen();
            Core.LogFile.Write($"[MaterialBankerWindow] Showing for NPC {npcUID} (mesh={npcMesh}, name={npcName})");
        }

        /// <summary>
        /// Hides the window and empties both item lists, so GetCachedQuantity returns 0 until the
        /// next item update. Setting _npcUID to 0 also makes DepositItem a no-op.
        /// </summary>
        public void Close()
        {
            _isVisible = false;
            _npcUID = 0;
            _allItems.Clear();
            _filteredItems.Clear();
            _searchText = "";
            _searchFocused = false;
            SoundManager.Instance.PlayWindowClose();
            Core.LogFile.Write("[MaterialBankerWindow] Closed");
        }

        /// <summary>
        /// Sends option 11 with the item's UID as the input string. It is ignored while the window
        /// is hidden or no NPC is bound.
        /// </summary>
        public void DepositItem(GameItem item)
        {
            if (!_isVisible || _npcUID == 0) return;
            SendNpcReply(11, $"{item.UID}");
            Core.LogFile.Write($"[MaterialBankerWindow] Depositing single item UID={item.UID} (ID={item.ItemID})");
        }

        /// <summary>
        /// Hit test over the full 580x550 window. The cartouche strip above the window, which is
        /// part of UiBounds, is not included.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
        }

        public void ResetClickConsumedFlag()
        {
            _clickConsumedThisFrame = false;
        }

        /// <summary>
        /// Min runs before Max, so on a screen smaller than the window the position ends at 0. For
        /// example, with a width of 500, Min(x, -80) gives -80 and Max(0, -80) gives 0, keeping the
        /// top-left corner visible.
        /// </summary>
        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            float newX = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
            float newY = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
            _position = new Vector2(newX, newY);
        }

        /// <summary>
        /// Starts a batch. Rows added afterwards go to a separate buffer, so the visible list stays
        /// unchanged until EndItemUpdate swaps it in.
        /// </summary>
        public void BeginItemUpdate()
        {
            _pendingItems.Clear();
        }

        /// <summary>
        /// Parses one row of the form "id|quantity|isMaterial|isFood|name". Rows with fewer than
        /// five fields or a non-numeric id or quantity are skipped without an error.
        /// </summary>
        public void AddItemFromPacket(string data)
        {
            try
            {
                // The limit of 5 keeps any further '|' inside the name. For example,
                // "1050|20|1|0|Ore|Raw" yields the name "Ore|Raw".
                var parts = data.Split('|', 5);
                if (parts.Length >= 5 && uint.TryParse(parts[0], out var itemId) && int.TryParse(parts[1], out var qty))
                {
                    // Only the exact text "1" counts as true; any other value is false.
                    var isMat = parts[2] == "1";
                    var isFood = parts[3] == "1";
                    var name = parts[4];
                    _pendingItems.Add(new MaterialBankItem
                    {
                        ItemID = itemId,
                        Quantity = qty,
                        IsMaterial = isMat,
                        IsFood = isFood,
                        Name = name
                    });
                }
            }
            catch (Exception ex)
            {
                Core.LogFile.Write($"[MaterialBankerWindow] Failed to parse item packet: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the pending rows into a new list before clearing the buffer, so _allItems does
        /// not share storage with _pendingItems. It then refilters, which also reclamps the scroll.
        /// </summary>
        public void EndItemUpdate()
        {
            _allItems = new List<MaterialBankItem>(_pendingItems);
            _pendingItems.Clear();
            ApplyFilters();
            Core.LogFile.Write($"[MaterialBankerWindow] Item update complete: {_allItems.Count} items");
        }

        /// <summary>
        /// Sums every entry with the given ID, so duplicate rows add together. An unknown ID, or a
        /// list emptied by Close, gives 0.
        /// </summary>
        public int GetCachedQuantity(uint itemId)
        {
            int total = 0;
            foreach (var item in _allItems)
            {
                if (item.ItemID == itemId)
                    total += item.Quantity;
            }
            return total;
        }

        /// <summary>
        /// Replaces the whole list from a JSON array. If deserialisation yields null or throws, the
        /// current list is left as it was.
        /// </summary>
        public void ParseAndSetItems(string json)
        {
            try
            {
                var items = JsonConvert.DeserializeObject<List<MaterialBankItem>>(json);
                if (items != null)
                {
                    _allItems = items;
                    ApplyFilters();
                }
            }
            catch (Exception ex)
            {
                Core.LogFile.Write($"[MaterialBankerWindow] Failed to parse item JSON: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once per frame. It finishes any pending portrait, handles Escape, the close button,
        /// dragging, tabs, search focus, wheel scrolling and hover, then fires at most one row Take
        /// and at most one bulk action. Every exit path stores the current mouse and keyboard
        /// states, so press detection sees a fresh edge next frame.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            // Runs even while hidden, so a portrait whose decode finishes after the window closed
            // is still uploaded. The _portraitTexture == null check keeps an existing texture from
            // being replaced. The pixels and the flag are cleared whether the upload works or
            // fails, so it is attempted only once.
            if (_portraitReady && _pendingPortraitPixels != null && _graphicsDevice != null && _portraitTexture == null)
            {
                try
                {
                    _portraitTexture = new Texture2D(_graphicsDevice, _pendingPortraitWidth, _pendingPortraitHeight);
                    _portraitTexture.SetData(_pendingPortraitPixels);
                    _pendingPortraitPixels = null;
                    _portraitReady = false;
                }
                catch (Exception ex)
                {
                    Core.LogFile.Write($"[MaterialBankerWindow] Failed to create portrait texture: {ex.Message}");
                    _pendingPortraitPixels = null;
                    _portraitReady = false;
                }
            }

            // While hidden, input is not handled, but the previous states are kept current.
            // Otherwise a key or button held at the time Show is called would look like a fresh
            // press on the first visible frame.
            if (!_isVisible)
            {
                _previousMouseState = mouseState;
                _previousKeyState = keyState;
                return;
            }

            // A fresh Escape press closes the window before any other input is handled. The frame
            // is marked as consumed so the same key press does not act elsewhere.
            if (keyState.IsKeyDown(Keys.Escape) && _previousKeyState.IsKeyUp(Keys.Escape))
            {
                Close();
                _clickConsumedThisFrame = true;
                _previousMouseState = mouseState;
                _previousKeyState = keyState;
                return;
            }

            int mouseX = mouseState.X;
            int mouseY = mouseState.Y;
            int wx = (int)_position.X;
            int wy = (int)_position.Y;

            // Typing is processed before clicks. A click this frame that moves focus away only
            // takes effect on the next frame's keys.
            if (_searchFocused)
            {
                HandleSearchInput(keyState);
            }

            // A click is a transition from released to pressed. Holding the button does not repeat
            // actions.
            bool leftClick = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
            bool rightClick = mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released;

            // Any fresh left or right click inside the window marks the frame as consumed, even if
            // it lands on nothing interactive.
            if ((leftClick || rightClick) && IsMouseOver(mouseX, mouseY))
                _clickConsumedThisFrame = true;

            int contentX = wx + PortraitPanelWidth;
            var closeRect = GetCloseButtonRect();
            _closeButtonHovered = closeRect.Contains(mouseX, mouseY);
            if (leftClick && _closeButtonHovered)
            {
                Close();
                _previousMouseState = mouseState;
                _previousKeyState = keyState;
                return;
            }

            // A drag starts only on a fresh press and only when not already dragging. While the
            // button stays down the window follows the mouse at the grab offset, and releasing the
            // button ends the drag.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    // The title strip stops 30 px short of the column's right edge. The close
                    // button, which starts 26 px from that edge, therefore does not also start a
                    // drag. The whole portrait panel also acts as a handle.
                    bool inTitleBar = mouseX >= contentX && mouseX < contentX + ContentWidth - SearchBarHeight
                        && mouseY >= wy && mouseY < wy + TitleBarHeight;
                    bool inPortrait = mouseX >= wx && mouseX < contentX && mouseY >= wy && mouseY < wy + WindowHeight;

                    if (inTitleBar || inPortrait)
                    {
                        _isDragging = true;
                        _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
                    }
                }
                if (_isDragging)
                {
                    _position = new Vector2(mouseX - _dragOffset.X, mouseY - _dragOffset.Y);
                }
            }
            else
            {
                _isDragging = false;
            }

            int tabY = wy + TitleBarHeight;
            // Three equal tabs of 420 / 3 = 140 px. A mouse 300 px into the column gives index 300
            // / 140 = 2, the Food tab.
            int tabWidth = ContentWidth / TabNames.Length;
            _hoveredTabIndex = -1;
            if (mouseY >= tabY && mouseY < tabY + TabBarHeight && mouseX >= contentX && mouseX < contentX + ContentWidth)
            {
                _hoveredTabIndex = (mouseX - contentX) / tabWidth;
                // Guards against the leftover pixels when ContentWidth is not a multiple of the
                // tab count, which would otherwise give an index one past the last tab.
                if (_hoveredTabIndex >= TabNames.Length) _hoveredTabIndex = TabNames.Length - 1;
            }

            // Switching tabs resets the scroll to the top and rebuilds the filtered list.
            if (leftClick && _hoveredTabIndex >= 0)
            {
                _activeTab = (TabCategory)_hoveredTabIndex;
                _scrollOffset = 0;
                ApplyFilters();
            }

            int searchBarY = wy + TitleBarHeight + TabBarHeight;
            // The clickable area matches the inset box drawn by DrawSearchBar: 8 px in from each
            // side and 4 px from top and bottom.
            bool searchClick = leftClick &&
                mouseX >= contentX + 8 && mouseX < contentX + ContentWidth - 8 &&
                mouseY >= searchBarY + 4 && mouseY < searchBarY + SearchBarHeight - 4;
            // A left click inside the search box focuses it. A left click elsewhere in the window
            // removes focus, and clicks outside the window leave the focus unchanged.
            if (searchClick) _searchFocused = true;
            else if (leftClick && !searchClick && IsMouseOver(mouseX, mouseY)) _searchFocused = false;

            // With the current constants the list spans from wy + 102 to wy + 455, a height of 353
            // px. This must match the values used in Draw and ApplyFilters.
            int listTop = wy + TitleBarHeight + TabBarHeight + SearchBarHeight;
            int listBottom = wy + WindowHeight - ButtonAreaHeight;
            int listHeight = listBottom - listTop;

            int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
            if (scrollDelta != 0 && IsMouseOver(mouseX, mouseY))
            {
                // A standard wheel notch of 120 scrolls exactly one row of 44 px. Scrolling up (a
                // positive delta) lowers the offset.
                _scrollOffset -= scrollDelta / 120.0f * ItemRowHeight;
                ClampScroll(listHeight);
            }

            _hoveredItemIndex = -1;
            _hoveredWithdrawButton = -1;
            // The scrollbar column is excluded, so hovering it does not select a row.
            if (mouseX >= contentX && mouseX < contentX + ContentWidth - ScrollbarWidth && mouseY >= listTop && mouseY < listBottom)
            {
                // Converts the screen y into a position in the unscrolled list. For example, with
                // an offset of 50 and the mouse 10 px below listTop, relativeY = 60, which is row
                // 60 / 44 = 1.
                int relativeY = (mouseY - listTop) + (int)_scrollOffset;
                int rowIndex = relativeY / ItemRowHeight;
                if (rowIndex >= 0 && rowIndex < _filteredItems.Count)
                {
                    _hoveredItemIndex = rowIndex;
                    // Must match the Take button drawn in DrawItemList: x = contentX + 420 - 10 -
                    // 60 - 12 = contentX + 338, 60x28, and 8 px below the row top, since (44 - 28)
                    // / 2 = 8.
                    int btnRelX = contentX + ContentWidth - ScrollbarWidth - 60 - 12;
                    int btnRelY = listTop + rowIndex * ItemRowHeight - (int)_scrollOffset + 8;
                    if (mouseX >= btnRelX && mouseX < btnRelX + 60 && mouseY >= btnRelY && mouseY < btnRelY + 28)
                        _hoveredWithdrawButton = rowIndex;
                }
            }

            // Sends option 7 with "ItemID:Quantity", requesting the row's entire stored quantity.
            if (leftClick && _hoveredWithdrawButton >= 0 && _hoveredWithdrawButton < _filteredItems.Count)
            {
                var item = _filteredItems[_hoveredWithdrawButton];
                SendNpcReply(7, $"{item.ItemID}:{item.Quantity}");
                Core.LogFile.Write($"[MaterialBankerWindow] Withdrawing {item.Quantity}x {item.Name} (ID={item.ItemID})");
            }

            // These four rectangles duplicate the ones in DrawBottomButtons: two rows of two. Each
            // button is (420 - 24) / 2 = 198 px wide and 32 px high, and the second row is 8 px
            // below the first.
            int btnAreaY = wy + WindowHeight - ButtonAreaHeight;
            int btnPadding = 8;
            int halfWidth = (ContentWidth - btnPadding * 3) / 2;
            int row1Y = btnAreaY + 8;
            var dAllRect = new Rectangle(contentX + btnPadding, row1Y, halfWidth, TabBarHeight);
            var wdAllRect = new Rectangle(contentX + btnPadding * 2 + halfWidth, row1Y, halfWidth, TabBarHeight);
            int row2Y = row1Y + TabBarHeight + btnPadding;
            var backBankRect = new Rectangle(contentX + btnPadding, row2Y, halfWidth, TabBarHeight);
            var bankBackRect = new Rectangle(contentX + btnPadding * 2 + halfWidth, row2Y, halfWidth, TabBarHeight);

            _depositAllHovered = dAllRect.Contains(mouseX, mouseY);
            _withdrawAllHovered = wdAllRect.Contains(mouseX, mouseY);
            _backpackToBankHovered = backBankRect.Contains(mouseX, mouseY);
            _bankToBackpackHovered = bankBackRect.Contains(mouseX, mouseY);

            // The else-if chain sends at most one request per click. The rectangles do not
            // overlap, so only one can be hovered at a time anyway.
            if (leftClick)
            {
                if (_depositAllHovered)
                {
                    SendNpcReply(1);
                    Core.LogFile.Write("[MaterialBankerWindow] Deposit All clicked");
                }
                else if (_withdrawAllHovered)
                {
                    SendNpcReply(6);
                    Core.LogFile.Write("[MaterialBankerWindow] Withdraw All clicked");
                }
                else if (_backpackToBankHovered)
                {
                    SendNpcReply(8);
                    Core.LogFile.Write("[MaterialBankerWindow] Backpack->Bank clicked");
                }
                else if (_bankToBackpackHovered)
                {
                    SendNpcReply(9);
                    Core.LogFile.Write("[MaterialBankerWindow] Bank->Backpack clicked");
                }
            }

            // Stored last so that every check in this frame compared against the previous frame.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// Draws the window only when visible. It assumes the SpriteBatch is already begun, because
        /// DrawItemList ends and restarts it.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible) return;

            // Uses the game's Cinzel font set when one is available, otherwise the passed font
            // system; the small font always comes from the passed one.
            var titleFonts = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            var titleFont = titleFonts.GetFont(15);
            var tabFont = titleFonts.GetFont(13);
            var itemFont = titleFonts.GetFont(11);
            var smallFont = fontSystem.GetFont(10);

            int wx = (int)_position.X;
            int wy = (int)_position.Y;
            int contentX = wx + PortraitPanelWidth;

            var portraitRect = new Rectangle(wx, wy, PortraitPanelWidth, WindowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, portraitRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture, 1f);

            // The portrait is scaled to a fixed 412 px height with its width taken from the aspect
            // ratio, centred horizontally and aligned to the panel bottom. For example, a 200x600
            // image gives a width of 137 and is drawn at wx + 11, wy + 138.
            if (_portraitTexture != null && !_portraitTexture.IsDisposed)
            {
                float texAspect = (float)_portraitTexture.Width / _portraitTexture.Height;
                int drawHeight = 412;
                int drawWidth = (int)(drawHeight * texAspect);
                int drawX = wx + (PortraitPanelWidth - drawWidth) / 2;
                int drawY = wy + WindowHeight - drawHeight;
                spriteBatch.Draw(_portraitTexture, new Rectangle(drawX, drawY, drawWidth, drawHeight), Color.White);
            }
            else
            {
                // With no portrait, a translucent 96x275 frame is drawn, sitting 20 px above the
                // panel bottom.
                int frameW = 96;
                int frameH = 275;
                int placeholderX = wx + (PortraitPanelWidth - frameW) / 2;
                int placeholderY = wy + WindowHeight - frameH - CloseButtonSize;
                spriteBatch.Draw(pixel, new Rectangle(placeholderX, placeholderY, frameW, frameH), new Color(40, 35, 50, 60));
            }

            var nameFont = titleFonts.GetFont(13);
            var nameSize = nameFont.MeasureString(_npcName);
            ProceduralUI.DrawTextSmooth(spriteBatch, nameFont, _npcName,
                new Vector2(wx + (PortraitPanelWidth - nameSize.X) / 2, wy + WindowHeight - SearchBarHeight),
                _theme.Palette.InkDark);

            var contentRect = new Rectangle(contentX, wy, ContentWidth, WindowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, contentRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture, 1f);

            // The cartouche sits 16 px above the window top. This is why UiBounds extends 16 px
            // upward.
            var nameCartouche = new Rectangle(contentRect.X + 120, contentRect.Y - 16, 180, 32);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, nameCartouche, _theme.Palette, "MATERIALS", titleFonts, null, null);

            var closeRect = GetCloseButtonRect();
            var closeState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette, closeState);
            var closeFont = titleFonts.GetFont(13);
            var closeSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - closeSize.X) / 2, closeRect.Y + (closeRect.Height - closeSize.Y) / 2 - 1),
                _theme.Palette.InkDark);

            DrawTabBar(spriteBatch, pixel, tabFont, contentX, wy + TitleBarHeight);
            DrawSearchBar(spriteBatch, pixel, tabFont, contentX, wy + TitleBarHeight + TabBarHeight);

            int listTop = wy + TitleBarHeight + TabBarHeight + SearchBarHeight;
            int listBottom = wy + WindowHeight - ButtonAreaHeight;
            int listHeight = listBottom - listTop;
            DrawItemList(spriteBatch, pixel, tabFont, itemFont, smallFont, contentX, listTop, listHeight);
            DrawScrollbar(spriteBatch, pixel, contentX + ContentWidth - ScrollbarWidth, listTop, listHeight);

            // A one-pixel gold rule along the bottom of the list area, separating it from the
            // bulk-action buttons.
            spriteBatch.Draw(pixel, new Rectangle(contentX + 4, listBottom, 412, 1), _theme.Palette.Gold);

            DrawBottomButtons(spriteBatch, pixel, titleFonts, contentX, wy + WindowHeight - ButtonAreaHeight);

            // Counts only the filtered items, so the number changes with the tab and the search
            // text.
            var countText = $"{_filteredItems.Count} items";
            var countSize = smallFont.MeasureString(countText);
            smallFont.DrawText(spriteBatch, countText,
                new Vector2(wx + ContentWidth - countSize.X - 14, listBottom - countSize.Y - 2),
                new Color(120, 110, 130));
        }

        /// <summary>
        /// Decodes the portrait on a worker task so the game loop does not wait on file reading.
        /// The task only produces a pixel array, its size and the ready flag, and Update builds the
        /// texture from them. A missing file leaves everything unset, and a failure is logged.
        /// </summary>
        private void LoadPortrait(uint meshId, string contentPath)
        {
            Task.Run(() =>
            {
                try
                {
                    // Looks for a WebP image named after the mesh id under assets/npcPortraits.
                    string portraitPath = Path.Combine(contentPath, $"assets/npcPortraits/{meshId}.webp");

                    Stream? stream = null;
                    // The content file system is checked first; a plain file on disk is the
                    // fallback.
                    if (RenraDex.Core.Content.ContentFile.Exists(portraitPath))
                        stream = RenraDex.Core.Content.ContentFile.OpenRead(portraitPath);
                    else if (System.IO.File.Exists(portraitPath))
                        stream = System.IO.File.OpenRead(portraitPath);

                    if (stream != null)
                    {
                        using (stream)
                        {
                            using (var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(stream))
                            {
                                _pendingPortraitWidth = image.Width;
                                _pendingPortraitHeight = image.Height;
                                var pixels = new Color[image.Width * image.Height];

                                // Copies rows into MonoGame's Color layout with premultiplied
                                // alpha. Each channel is scaled by alpha / 255, so a 50%
                                // transparent pure red (255, 0, 0, 128) becomes (128, 0, 0, 128).
                                image.ProcessPixelRows(accessor =>
                                {
                                    for (int y = 0; y < accessor.Height; y++)
                                    {
                                        var pixelRow = accessor.GetRowSpan(y);
                                        for (int x = 0; x < pixelRow.Length; x++)
                                        {
                                            var p = pixelRow[x];
                                            // Fully transparent pixels are zeroed completely,
                                            // discarding whatever colour they carried.
                                            if (p.A == 0)
                                            {
                                                pixels[y * image.Width + x] = new Color(0, 0, 0, 0);
                                            }
                                            else
                                            {
                                                float invA = p.A / 255f;
                                                pixels[y * image.Width + x] = new Color(
                                                    (byte)(p.R * invA), (byte)(p.G * invA), (byte)(p.B * invA), p.A);
                                            }
                                        }
                                    }
                                });

                                // The array is assigned before the volatile flag is set. Update
                                // checks the flag together with the array, so it never reads a
                                // ready flag without its data.
                                _pendingPortraitPixels = pixels;
                                _portraitReady = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Core.LogFile.Write($"[MaterialBankerWindow] Failed to load portrait for mesh {meshId}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Every request goes to the NPC bound by Show with interaction type 2. The option id
        /// selects the action and the input string carries any argument, which is empty for the
        /// bulk buttons.
        /// </summary>
        private void SendNpcReply(byte optionId, string input = "")
        {
            var reply = new MsgNpcReply
            {
                NpcUID = _npcUID,
                OptionID = optionId,
                InteractType = 2,
                Input = input
            };
            _networkManager.SendRaw(reply.ToBytes());
        }

        /// <summary>
        /// Keeps items that match the active tab and contain the search text, ignoring case. The
        /// All tab keeps every item. An item flagged as both material and food appears under both
        /// tabs, and one flagged as neither appears only under All.
        /// </summary>
        private void ApplyFilters()
        {
            _filteredItems = _allItems.Where(item =>
            {
                if (_activeTab == TabCategory.Materials && !item.IsMaterial) return false;
                if (_activeTab == TabCategory.Food && !item.IsFood) return false;
                if (!string.IsNullOrEmpty(_searchText) && !item.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }).ToList();

            // Recomputes the list height here, 353 px, because this can run from Show or data
            // updates without Update's local values. Clamping prevents an offset left over from a
            // longer list from scrolling a shorter one past its end.
            int listH = WindowHeight - TitleBarHeight - TabBarHeight - SearchBarHeight - ButtonAreaHeight;
            ClampScroll(listH);
        }

        /// <summary>
        /// Limits the offset to the range from 0 to (rows × 44 − visible height). For example, 10
        /// rows give 440 − 353 = 87. If the list fits, the maximum is 0 and the offset is pinned to
        /// the top.
        /// </summary>
        private void ClampScroll(int listHeight)
        {
            int totalHeight = _filteredItems.Count * ItemRowHeight;
            float maxScroll = Math.Max(0, totalHeight - listHeight);
            _scrollOffset = Math.Clamp(_scrollOffset, 0, maxScroll);
        }

        /// <summary>
        /// Handles only keys newly pressed this frame. Backspace removes one character, Enter or
        /// Tab drops focus, and Escape clears the text and drops focus. Other keys append a mapped
        /// character as long as the text is under 30 characters. Each change refilters immediately.
        /// </summary>
        private void HandleSearchInput(KeyboardState keyState)
        {
            foreach (Keys key in keyState.GetPressedKeys())
            {
                if (_previousKeyState.IsKeyUp(key))
                {
                    if (key == Keys.Back)
                    {
                        if (_searchText.Length > 0)
                        {
                            _searchText = _searchText.Substring(0, _searchText.Length - 1);
                            ApplyFilters();
                        }
                    }
                    else if (key == Keys.Enter || key == Keys.Tab)
                    {
                        _searchFocused = false;
                    }
                    else if (key == Keys.Escape)
                    {
                        _searchText = "";
                        _searchFocused = false;
                        ApplyFilters();
                    }
                    else
                    {
                        // Either Shift key counts. Keys that map to '\0' are ignored.
                        char c = KeyToChar(key, keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift));
                        if (c != '\0' && _searchText.Length < 30)
                        {
                            _searchText += c;
                            ApplyFilters();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a key to a character for the search text, or to '\0' for unsupported keys. Letters
        /// follow Shift for case, and Space, '-' and '_' are supported.
        /// </summary>
        private static char KeyToChar(Keys key, bool shift)
        {
            if (key >= Keys.A && key <= Keys.Z)
            {
                char c = (char)('a' + (key - Keys.A));
                return shift ? char.ToUpper(c) : c;
            }
            // A shifted top-row digit falls through the later checks and returns '\0', so symbols
            // such as '!' are not typed.
            if (key >= Keys.D0 && key <= Keys.D9)
            {
                if (!shift) return (char)('0' + (key - Keys.D0));
            }
            // Keypad digits ignore Shift.
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            {
                return (char)('0' + (key - Keys.NumPad0));
            }
            if (key == Keys.Space) return ' ';
            if (key == Keys.OemMinus)
            {
                return shift ? '_' : '-';
            }
            return '\0';
        }

        /// <summary>
        /// Draws three 140 px tabs. The active tab is drawn pressed with a gold underline and gold
        /// text, and the hovered tab is highlighted when not active. A gold rule under the whole
        /// bar closes it off.
        /// </summary>
        private void DrawTabBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int wx, int tabY)
        {
            int tabWidth = ContentWidth / TabNames.Length;
            for (int i = 0; i < TabNames.Length; i++)
            {
                int tx = wx + i * tabWidth;
                bool isActive = (int)_activeTab == i;
                bool tabHover = _hoveredTabIndex == i;
                var tabRect = new Rectangle(tx, tabY, tabWidth, TabBarHeight);
                var tabState = isActive ? ProceduralUI.ButtonState.Pressed : (tabHover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
        ProceduralUI.DrawButton(spriteBatch, pixel, tabRect, _theme.Palette, tabState);

                if (isActive)
                    spriteBatch.Draw(pixel, new Rectangle(tx, tabY + TabBarHeight - 2, tabWidth, 2), _theme.Palette.Gold);

                var textSize = font.MeasureString(TabNames[i]);
                ProceduralUI.DrawTextSmooth(spriteBatch, font, TabNames[i],
                    new Vector2(tx + (tabWidth - textSize.X) / 2, tabY + (TabBarHeight - textSize.Y) / 2),
                    isActive ? _theme.Palette.Gold : _theme.Palette.InkDark);
            }
            spriteBatch.Draw(pixel, new Rectangle(wx, tabY + TabBarHeight - 1, ContentWidth, 1), _theme.Palette.Gold);
        }

        /// <summary>
        /// Draws the inset box with a brighter border while focused. The grey placeholder appears
        /// only when the box is empty and unfocused.
        /// </summary>
        private void DrawSearchBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int wx, int searchY)
        {
            int sx = wx + 8;
            int sy = searchY + 4;
            int sw = ContentWidth - 16;
            int sh = SearchBarHeight - 8;

            spriteBatch.Draw(pixel, new Rectangle(sx, sy, sw, sh), _theme.Palette.ParchmentDark);
            Color borderColor = _searchFocused ? _theme.Palette.Gold : _theme.Palette.GoldDeep;
            DrawBorder(spriteBatch, pixel, sx, sy, sw, sh, borderColor, 1);

            string displayText = string.IsNullOrEmpty(_searchText) && !_searchFocused ? "Search items..." : _searchText;
            Color textColor = string.IsNullOrEmpty(_searchText) && !_searchFocused ? new Color(120, 110, 90, 180) : _theme.Palette.InkDark;
            // DateTime.Now.Millisecond / 500 is 0 in the first half of each second and 1 in the
            // second half, so the caret is visible for half of each second.
            string cursor = _searchFocused && (DateTime.Now.Millisecond / 500) % 2 == 0 ? "|" : "";
            font.DrawText(spriteBatch, displayText + cursor, new Vector2(sx + 6, sy + (sh - 13) / 2), textColor);
        }

        /// <summary>
        /// Ends the caller's batch and restarts it with a scissor rectangle over the list, so rows
        /// partly scrolled out are clipped. Afterwards it restores the previous scissor rectangle
        /// and rasterizer state and begins again with deferred, alpha-blend, point-clamp settings.
        /// </summary>
        private void DrawItemList(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont, SpriteFontBase tinyFont, int wx, int listTop, int listHeight)
        {
            var oldScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            var oldRasterizerState = spriteBatch.GraphicsDevice.RasterizerState;
            spriteBatch.End();

            // Scissor clipping only applies when the rasterizer state enables it, so a new state
            // is needed for this batch.
            var scissorRasterizerState = new RasterizerState { ScissorTestEnable = true };
            spriteBatch.GraphicsDevice.ScissorRectangle = new Rectangle(wx, listTop, ContentWidth, listHeight);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, scissorRasterizerState);

            const int iconSize = 36;
            const int btnWidth = 60;
            const int btnHeight = 28;

            for (int i = 0; i < _filteredItems.Count; i++)
            {
                int y = listTop + (i * ItemRowHeight) - (int)_scrollOffset;
                // Skips rows lying entirely above or below the visible area. Rows that are partly
                // visible are drawn and clipped by the scissor.
                if (y + ItemRowHeight < listTop || y > listTop + listHeight) continue;

                var item = _filteredItems[i];
                bool isHovered = _hoveredItemIndex == i;

                // A hovered row uses the light parchment colour; otherwise rows alternate between
                // dark and light parchment by index.
                var rowBg = isHovered
                    ? new Color((int)_theme.Palette.Parchment.R, _theme.Palette.Parchment.G, _theme.Palette.Parchment.B, 220)
                    : (i % 2 == 0
                        ? new Color((int)_theme.Palette.ParchmentDark.R, _theme.Palette.ParchmentDark.G, _theme.Palette.ParchmentDark.B, 200)
                        : new Color((int)_theme.Palette.Parchment.R, _theme.Palette.Parchment.G, _theme.Palette.Parchment.B, 150));
                spriteBatch.Draw(pixel, new Rectangle(wx + 2, y, ContentWidth - 14, ItemRowHeight), rowBg);

                var rowBorder = new Color((int)_theme.Palette.GoldDeep.R, _theme.Palette.GoldDeep.G, _theme.Palette.GoldDeep.B, 80);
                spriteBatch.Draw(pixel, new Rectangle(wx + 8, y + ItemRowHeight - 1, ContentWidth - 26, 1), rowBorder);

                int iconX = wx + 8;
                int iconY = y + (ItemRowHeight - iconSize) / 2;

                bool drewIcon = false;
                if (_iconLoader != null)
                {
                    // When the loader has no texture for the ID, a placeholder box is drawn
                    // instead.
                    var icon = _iconLoader.GetIcon(item.ItemID) as Texture2D;
                    if (icon != null)
                    {
                        spriteBatch.Draw(icon, new Rectangle(iconX, iconY, iconSize, iconSize), Color.White);
                        drewIcon = true;
                    }
                }
                if (!drewIcon)
                {
                    spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, iconSize, iconSize), _theme.Palette.ParchmentDark);
                    DrawBorder(spriteBatch, pixel, iconX, iconY, iconSize, iconSize, _theme.Palette.GoldDeep, 1);
                    // The placeholder shows the last three digits of the ID. For example, 1050
                    // shows "50".
                    var idText = (item.ItemID % 1000).ToString();
                    var idSize = tinyFont.MeasureString(idText);
                    tinyFont.DrawText(spriteBatch, idText, new Vector2(iconX + (iconSize - idSize.X) / 2, iconY + (iconSize - idSize.Y) / 2), _theme.Palette.InkDark);
                }

                int textX = iconX + iconSize + 8;
                int textY = y + 6;

                font.DrawText(spriteBatch, item.Name, new Vector2(textX, textY), _theme.Palette.InkDark);

                string qtyText = $"x{item.Quantity}";
                smallFont.DrawText(spriteBatch, qtyText, new Vector2(textX, textY + 18), new Color(180, 160, 100));

                string typeText = item.IsMaterial ? "[Mat]" : (item.IsFood ? "[Food]" : "[Other]");
                var typeColor = item.IsMaterial ? new Color(100, 130, 180) : (item.IsFood ? new Color(120, 170, 100) : new Color(140, 130, 150));
                var qtyWidth = smallFont.MeasureString(qtyText);
                smallFont.DrawText(spriteBatch, typeText, new Vector2(textX + qtyWidth.X + 10, textY + 18), typeColor);

                // Same position as the Take hit box in Update, so the drawn button and the
                // clickable area line up.
                int btnRelX = wx + ContentWidth - ScrollbarWidth - btnWidth - 12;
                int btnRelY = y + (ItemRowHeight - btnHeight) / 2;
                bool btnHover = _hoveredWithdrawButton == i;

                var btnRect = new Rectangle(btnRelX, btnRelY, btnWidth, btnHeight);
                var btnState = btnHover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
                ProceduralUI.DrawButton(spriteBatch, pixel, btnRect, _theme.Palette, btnState);

                var rectText = "Take";
                var rectSize = smallFont.MeasureString(rectText);
                ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, rectText,
                    new Vector2(btnRelX + (btnWidth - rectSize.X) / 2, btnRelY + (btnHeight - rectSize.Y) / 2),
                    btnHover ? Color.White : _theme.Palette.InkDark);
            }

            // Distinguishes an empty store from a search that filtered everything out. This only
            // checks the search text, so an empty Materials or Food tab with no search also reads
            // as "No items stored".
            if (_filteredItems.Count == 0)
            {
                string emptyText = string.IsNullOrEmpty(_searchText) ? "No items stored" : "No matching items";
                var emptySize = font.MeasureString(emptyText);
                font.DrawText(spriteBatch, emptyText, new Vector2(wx + (ContentWidth - emptySize.X) / 2, listTop + listHeight / 2 - emptySize.Y / 2), new Color(140, 120, 90, 180));
            }

            spriteBatch.End();
            spriteBatch.GraphicsDevice.ScissorRectangle = oldScissor;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, oldRasterizerState);
        }

        /// <summary>
        /// Draws the track and, only when the rows are taller than the track, a thumb. The thumb's
        /// size is proportional to the visible share, with a minimum of 20 px.
        /// </summary>
        private void DrawScrollbar(SpriteBatch spriteBatch, Texture2D pixel, int sbX, int sbY, int sbHeight)
        {
            spriteBatch.Draw(pixel, new Rectangle(sbX, sbY, ScrollbarWidth, sbHeight), _theme.Palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, sbX, sbY, ScrollbarWidth, sbHeight, _theme.Palette.GoldDeep, 1);

            int totalHeight = _filteredItems.Count * ItemRowHeight;
            // This return also rules out the division by zero in scrollRatio, because past this
            // check totalHeight - sbHeight is always positive.
            if (totalHeight <= sbHeight) return;

            // For example, 10 rows are 440 px against a 353 px track, giving a ratio of 0.80 and a
            // thumb of 282 px.
            float thumbRatio = (float)sbHeight / totalHeight;
            int thumbHeight = Math.Max(20, (int)(sbHeight * thumbRatio));
            // Converts the offset into a fraction of the maximum. Continuing the example, an
            // offset of 87 gives 1.0 and puts the thumb at the bottom of the track.
            float scrollRatio = _scrollOffset / (totalHeight - sbHeight);
            int thumbY = sbY + (int)(scrollRatio * (sbHeight - thumbHeight));

            spriteBatch.Draw(pixel, new Rectangle(sbX + 1, thumbY, ScrollbarWidth - 2, thumbHeight), _theme.Palette.Gold);
            DrawBorder(spriteBatch, pixel, sbX + 1, thumbY, ScrollbarWidth - 2, thumbHeight, _theme.Palette.GoldDeep, 1);
        }

        /// <summary>
        /// Paints the same four rectangles that Update hit-tests, with the hover flags Update set.
        /// </summary>
        private void DrawBottomButtons(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fonts, int wx, int buttonAreaY)
        {
            int padding = 8;
            int halfWidth = (ContentWidth - padding * 3) / 2;
            int btnHeight = TabBarHeight;

            int row1Y = buttonAreaY + padding;
            DrawThemedButton(spriteBatch, pixel, fonts, wx + padding, row1Y, halfWidth, btnHeight,
                "Deposit All", _depositAllHovered);
            DrawThemedButton(spriteBatch, pixel, fonts, wx + padding * 2 + halfWidth, row1Y, halfWidth, btnHeight,
                "Withdraw All", _withdrawAllHovered);

            int row2Y = row1Y + btnHeight + padding;
            DrawThemedButton(spriteBatch, pixel, fonts, wx + padding, row2Y, halfWidth, btnHeight,
                "Deposit from Backpack", _backpackToBankHovered);
            DrawThemedButton(spriteBatch, pixel, fonts, wx + padding * 2 + halfWidth, row2Y, halfWidth, btnHeight,
                "Take to Backpack", _bankToBackpackHovered);
        }

        /// <summary>
        /// All four bulk buttons use the storage icon at font size 13; only the label and the hover
        /// state differ.
        /// </summary>
        private void DrawThemedButton(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fonts, int x, int y, int w, int h, string text, bool hovered)
        {
            var rect = new Rectangle(x, y, w, h);
            var state = hovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawIconButton(spriteBatch, pixel, rect, _theme.Palette, state, UiIcon.Storage, text, fonts, 13);
        }

        /// <summary>
        /// Draws a rectangle's outline as four filled strips of the given thickness.
        /// </summary>
        private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
            spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
        }

        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// The surface bounds start 16 px above the window so they include the cartouche drawn over
        /// the top edge.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
        /// <summary>
        /// A 16 px strip along the top of those bounds, inset 8 px from the left and 48 px from the
        /// right. The Math.Max keeps the width from going negative.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds { get { var b = ((IUiSurface)this).UiBounds; return new Rectangle(b.X + 8, b.Y, Math.Max(0, b.Width - 56), 16); } }
        /// <summary>
        /// Moves the window by a delta from the surface host. The window does not clamp the result
        /// itself; that is left to ConstrainToScreen.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
