/*
 * Shows a shop's item list as a paged 7×5 grid beside an NPC portrait, and turns right-clicks into
 * buy requests raised through OnBuyItem. Initialize must run first: it sets up texture loading,
 * the item icon loader and the quality-effect loader. Open then copies the shop's item IDs, resets
 * paging and starts a background portrait decode. Each frame, Update reads input and sets the
 * state that Draw later reads: hovered slot, tooltip item, current page and button hover flags.
 * The portrait crosses threads through the pending pixel fields and a volatile flag, and Update
 * turns it into a texture on the calling thread. Draw expects a SpriteBatch already begun, ends
 * and restarts it twice for an additive quality-effect pass, and leaves an alpha-blended batch
 * open for the caller to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Rendering;
using Image = SixLabors.ImageSharp.Image;
using SixLabors.ImageSharp.PixelFormats;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Shop merchant window matching C3-style layout.
    /// Left panel: NPC avatar + name.
    /// Right panel: item grid with bottom bar (currency type, right-click hint).
    /// </summary>
    public class ShopWindow : IUiSurface
    {
        // Left panel: NPC avatar
        private const int PortraitPanelWidth = 160;

        // Right panel: shop window
        private const int ContentWidth = 276;
        /// <summary>
        /// IsMouseOver, ConstrainToScreen, GetCloseButtonRect and UiBounds all use this total, so
        /// widening either panel without changing these constants leaves part of it outside hit
        /// testing.
        /// </summary>
        private const int WindowWidth = PortraitPanelWidth + ContentWidth;   // 436 total
        private const int WindowHeight = 525;

        // Item grid (child offset)
        private const int SlotWidth = 43;
        /// <summary>
        /// Slots are 43×43. The X pitch equals the width, so columns touch, while the Y pitch of 44
        /// leaves a one-pixel gap between rows that GetSlotAtPosition reports as no slot.
        /// </summary>
        private const int SlotHeight = 43;
        /// <summary>
        /// A 40-pixel icon is centred in a 43-pixel slot, giving an offset of (43 - 40) / 2 = 1
        /// pixel on each side.
        /// </summary>
        private const int IconDisplaySize = 40;
        private const int SlotPitchX = 43;
        private const int SlotPitchY = 44;
        private const int SlotsPerRow = 5;
        /// <summary>
        /// The grid spans 5 × 43 = 215 pixels from x 30, ending at 245 of the 276-pixel panel.
        /// Vertically it ends at 56 + 6 × 44 + 43 = 363, above the page buttons at 380.
        /// </summary>
        private const int SlotRows = 7;      // 7 rows x 5 = 35 max displayed per page
        private const int SlotStartX = 30;   // Relative to right panel origin
        private const int SlotStartY = 56;   // Relative to window top

        // Title bar
        private const int TitleBarHeight = 40;
        private const int DividerY = 50;
        /// <summary>
        /// Must equal SlotRows × SlotsPerRow. Paging math uses this constant, but
        /// DrawQualityEffects and DrawItemIcons loop over a literal 35, so resizing the grid means
        /// updating both of those too.
        /// </summary>
        private const int MaxDisplaySlots = 35;  // 7 rows × 5 cols
        private const int PrevButtonX = SlotStartX;  // Left edge (child x=30)
        /// <summary>
        /// 175 + 70 = 245, so the Next button's right edge lines up with the right edge of the item
        /// grid.
        /// </summary>
        private const int NextButtonX = 175;  // Right side (child x=175)
        /// <summary>
        /// PageButtonY and HintY are measured from the window top, like SlotStartY; the button X
        /// values are relative to the right panel.
        /// </summary>
        private const int PageButtonY = 380;
        private const int PageButtonWidth = 70;
        private const int PageButtonHeight = 22;
        private const int HintY = 410;

        private readonly Theme _theme;
        private bool _isVisible;
        private Vector2 _position;
        /// <summary>
        /// The previous mouse and key states give edge detection: a press counts only on the frame
        /// where a button goes from Released to Pressed, so holding a button does not repeat buys
        /// or page flips.
        /// </summary>
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;
        /// <summary>
        /// Set when the window takes a click or Escape this frame. Only ResetClickConsumedFlag
        /// clears it, so the caller must reset it each frame before Update and read
        /// ClickConsumedThisFrame afterwards.
        /// </summary>
        private bool _clickConsumedThisFrame;
        private bool _prevButtonHovered;
        private bool _nextButtonHovered;
        
        // Dragging
        private bool _isDragging;
        /// <summary>
        /// Cursor position relative to the window's top-left at drag start, so the window keeps its
        /// grip point instead of jumping to the cursor.
        /// </summary>
        private Vector2 _dragOffset;
        
        // Shop data
        private ShopDefinition? _currentShop;
        /// <summary>
        /// Zero means no shop is open: Close sets it back to zero, and SellPlayerItem ignores
        /// requests while it is zero.
        /// </summary>
        private uint _shopNpcUid;
        private uint _npcMesh;
        private Texture2D? _portraitTexture;
        /// <summary>
        /// Buffer, width and height are written by the background decode in LoadPortrait and
        /// consumed by Update, which turns them into _portraitTexture.
        /// </summary>
        private Color[]? _pendingPortraitPixels;
        private int _pendingPortraitWidth;
        private int _pendingPortraitHeight;
        /// <summary>
        /// Set only after the pending buffer and size have been written, and Update tests it before
        /// reading them, so a reader that sees true also sees the finished buffer.
        /// </summary>
        private volatile bool _portraitReady;
        /// <summary>
        /// Stored by Initialize. Update needs it to create the portrait texture, so portraits
        /// cannot appear before Initialize has run.
        /// </summary>
        private GraphicsDevice? _graphicsDevice;
        /// <summary>
        /// Both slot indexes are page-relative (0–34), with -1 meaning none; add _currentPage × 35
        /// to get an index into _displayItems.
        /// </summary>
        private int _hoveredSlot = -1;
        private int _selectedSlot = -1;
        private int _currentPage = 0;
        private int _totalPages = 0;
        /// <summary>
        /// Open fills this with a new list built from the shop's ItemIDs, so later changes to that
        /// list do not change what the window shows.
        /// </summary>
        private List<uint> _displayItems = new List<uint>();
        private string _npcName = "";
        private ItemIconLoader? _iconLoader;
        /// <summary>
        /// Wraps the TextureLoader built in Initialize. It returns null instead of throwing, so
        /// icon loading degrades to the coloured fallback squares.
        /// </summary>
        private Func<string, Texture2D?>? _textureLoader;
        private bool _closeButtonHovered;
        /// <summary>
        /// Rebuilt on every Update while the cursor is over a filled slot; Draw renders the tooltip
        /// only when this is non-null.
        /// </summary>
        private GameItem? _tooltipItem;
        private Vector2 _tooltipPosition;
        private QualityEffectLoader? _qualityEffectLoader;
        /// <summary>
        /// Stays null until Initialize runs, and Open skips portrait loading while it is null.
        /// </summary>
        private string? _contentRootPath;
        
        // Events
        public event Action<uint, uint, uint>? OnBuyItem; // shopNpcUid, itemId, count
        /// <summary>
        /// Raised only through SellPlayerItem.
        /// </summary>
        public event Action<uint, uint>? OnSellItem;       // shopNpcUid, itemUID
        public bool IsVisible { get => _isVisible; set => _isVisible = value; }
        /// <summary>
        /// Reflects the last Update: true only while the window is visible and the cursor rests
        /// over a filled slot.
        /// </summary>
        public bool IsHoveringItem => _isVisible && _tooltipItem != null;
        
        public Vector2 Position
        {
            get => _position;
            set => _position = value;
        }
        
        public uint ShopNpcUid => _shopNpcUid;
        public bool ClickConsumedThisFrame => _clickConsumedThisFrame;
        
        /// <summary>
        /// Starts hidden at (100, 100). Icons, textures, quality effects and portraits all depend
        /// on Initialize being called afterwards.
        /// </summary>
        public ShopWindow(Theme theme)
        {
            _theme = theme;
            _position = new Vector2(100, 100);
        }
        
        /// <summary>
        /// Stores the device and content root, builds the shared texture-loading delegate, then
        /// sets up the icon and quality-effect loaders that both Draw passes use.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
        {
            _contentRootPath = contentRootPath;
            _graphicsDevice = graphicsDevice;
            var textureLoader = new TextureLoader(graphicsDevice);
            // Tries the content manager first, with the path cut down to its part after the
            // Content folder. It falls back to ContentFile for the full path, loads without
            // premultiplying, then hands the result to EnsurePremultiplied. Any exception is
            // logged and yields null.
            _textureLoader = (string path) =>
            {
                try
                {
                    if (Content.GameContentManager.IsInitialized)
                    {
                        string contentRelPath = path;
                        // Example: "D:/game/Content\items\a.dds" is cut after "Content" to
                        // "\items\a.dds", trimmed to "items\a.dds" and normalised to
                        // "items/a.dds". Contains is case-sensitive here, while IndexOf ignores
                        // case.
                        if (path.Contains("Content"))
                        {
                            int contentIdx = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            contentRelPath = path.Substring(contentIdx + "Content".Length).TrimStart('\\', '/');
                        }
                        contentRelPath = contentRelPath.Replace('\\', '/');

                        var contentTexture = textureLoader.LoadTextureFromContent(contentRelPath, premultiplyAlpha: false);
                        if (contentTexture != null)
                        {
                            return textureLoader.EnsurePremultiplied(contentTexture, true);
                        }
                    }

                    // Reached when the content manager is not initialized or returned no texture
                    // for the relative path.
                    if (Core.Content.ContentFile.Exists(path))
                    {
                        var texture = textureLoader.LoadTexture(path, premultiplyAlpha: false);
                        return texture != null ? textureLoader.EnsurePremultiplied(texture, true) : null;
                    }
                }
                catch (Exception ex)
                {
                    Core.LogFile.Write($"[ShopWindow] Failed to load texture: {path} - {ex.Message}");
                }
                return null;
            };
            
            // Initialize icon loader with ItemMinIcon.ani
            _iconLoader = new ItemIconLoader();

            // Icon setup tries three sources in order: the ini text from the content manager, then
            // the ini file under the content root, then a plain items folder.
            var iconIniContent = Content.GameContentManager.ReadText("config/ItemMinIcon.ini");
            if (iconIniContent != null)
            {
                // The lambda calls through the _textureLoader field assigned just above, so every
                // icon load gets the same fallback and logging.
                _iconLoader.InitializeWithAniContent(iconIniContent, contentRootPath, path => _textureLoader(path));
                Core.LogFile.Write("[ShopWindow] Initialized icons from chunks");
            }
            else
            {
                var aniPath = Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
                if (Core.Content.ContentFile.Exists(aniPath))
                {
                    _iconLoader.InitializeWithAni(aniPath, contentRootPath, path => _textureLoader(path));
                }
                else
                {
                    var iconsPath = Path.Combine(contentRootPath, "items");
                    _iconLoader.Initialize(iconsPath, path => _textureLoader(path));
                }
            }

            // Initialize quality effect loader (quality 6+ items show animated glowing effects)
            _qualityEffectLoader = new QualityEffectLoader();
            _qualityEffectLoader.Initialize(graphicsDevice, contentRootPath);

            Core.LogFile.Write("[ShopWindow] Initialized");
        }
        
        /// <summary>
        /// Replaces all shop state and resets the page to 0 and the selection to -1. It disposes
        /// any previous portrait and clears pending pixels, so the previous NPC's image is not
        /// shown or uploaded for the new shop.
        /// </summary>
        public void Open(ShopDefinition shop, uint shopNpcUid, uint npcMesh, string npcName)
        {
            _currentShop = shop;
            _shopNpcUid = shopNpcUid;
            _npcMesh = npcMesh;
            // A null or empty name is shown as "Shopkeeper".
            _npcName = string.IsNullOrEmpty(npcName) ? "Shopkeeper" : npcName;
            _displayItems = new List<uint>(shop.ItemIDs);
            _selectedSlot = -1;
            _currentPage = 0;
            // There is always at least one page: 0 items gives Max(1, 0) = 1, 35 items gives 1,
            // and 36 items gives ceil(36 / 35) = 2.
            _totalPages = Math.Max(1, (int)Math.Ceiling(_displayItems.Count / (double)MaxDisplaySlots));
            _isVisible = true;
            _portraitTexture?.Dispose();
            _portraitTexture = null;
            _portraitReady = false;
            _pendingPortraitPixels = null;

            // A mesh of 0, or a missing content root, skips loading, and Draw shows the silhouette
            // instead.
            if (_contentRootPath != null && npcMesh != 0)
            {
                LoadPortrait(npcMesh, _contentRootPath);
            }

            Audio.SoundManager.Instance.PlayWindowOpen();
            Core.LogFile.Write($"[ShopWindow] Opened shop {shop.ShopID} (NPC {shopNpcUid}, mesh={npcMesh}) with {_displayItems.Count} items, MoneyType={shop.MoneyTypeName}");
        }
        
        /// <summary>
        /// Decodes the portrait on the thread pool and only fills the pending fields; the GPU
        /// texture is created later in Update on the calling thread.
        /// </summary>
        private void LoadPortrait(uint meshId, string contentPath)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Looks for assets/npcPortraits/<mesh>.webp under the content root, in
                    // packaged content first and then on plain disk. If neither exists, nothing is
                    // set and the silhouette remains.
                    string pngPath = Path.Combine(contentPath, $"assets/npcPortraits/{meshId}.webp");
                    Stream? stream = null;
                    if (Core.Content.ContentFile.Exists(pngPath))
                        stream = Core.Content.ContentFile.OpenRead(pngPath);
                    else if (File.Exists(pngPath))
                        stream = File.OpenRead(pngPath);

                    if (stream != null)
                    {
                        using (stream)
                        {
                            using var image = Image.Load<Rgba32>(stream);
                            _pendingPortraitWidth = image.Width;
                            _pendingPortraitHeight = image.Height;

                            var pixels = new Color[image.Width * image.Height];
                            image.ProcessPixelRows(accessor =>
                            {
                                for (int y = 0; y < accessor.Height; y++)
                                {
                                    var row = accessor.GetRowSpan(y);
                                    for (int x = 0; x < row.Length; x++)
                                    {
                                        var p = row[x];
                                        // Converts to premultiplied alpha. For example, A = 128
                                        // and R = 200 give af ≈ 0.502 and a stored R of 100. Fully
                                        // transparent pixels become all zero.
                                        if (p.A == 0)
                                            pixels[y * image.Width + x] = new Color(0, 0, 0, 0);
                                        else
                                        {
                                            float af = p.A / 255f;
                                            pixels[y * image.Width + x] = new Color(
                                                (byte)(p.R * af), (byte)(p.G * af), (byte)(p.B * af), p.A);
                                        }
                                    }
                                }
                            });

                            // The buffer is assigned before the flag, which Update relies on to
                            // see complete data.
                            _pendingPortraitPixels = pixels;
                            _portraitReady = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A decode failure is only logged; the window keeps drawing the silhouette.
                    Core.LogFile.Write($"[ShopWindow] Failed to load portrait for mesh {meshId}: {ex.Message}");
                }
            });
        }
        
        /// <summary>
        /// Hides the window and drops the shop and NPC id, which turns SellPlayerItem into a no-op.
        /// Page, portrait and position stay as they are until the next Open resets them.
        /// </summary>
        public void Close()
        {
            _isVisible = false;
            _currentShop = null;
            _shopNpcUid = 0;
            _displayItems.Clear();
            _selectedSlot = -1;
            Audio.SoundManager.Instance.PlayWindowClose();
            Core.LogFile.Write("[ShopWindow] Closed");
        }
        
        /// <summary>
        /// Sell a player's inventory item to this shop.
        /// </summary>
        public void SellPlayerItem(uint playerItemUid)
        {
            if (!_isVisible || _shopNpcUid == 0) return;
            OnSellItem?.Invoke(_shopNpcUid, playerItemUid);
            Core.LogFile.Write($"[ShopWindow] Sell request: item UID {playerItemUid} to shop NPC {_shopNpcUid}");
        }
        
        /// <summary>
        /// Clamps the top-left corner so the 436×525 window fits the screen. Update never calls it
        /// (dragging is unclamped), so the caller decides when to apply it.
        /// </summary>
        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            float x = MathHelper.Clamp(_position.X, 0, screenWidth - WindowWidth);
            float y = MathHelper.Clamp(_position.Y, 0, screenHeight - WindowHeight);
            _position = new Vector2(x, y);
        }
        
        /// <summary>
        /// Half-open bounds: a point at exactly X + 436 or Y + 525 counts as outside.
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
        /// An 18×18 box inset 6 pixels from the top-right corner, spanning X + 412 to X + 430 and Y
        /// + 6 to Y + 24. Draw rebuilds the same rectangle from rightPanelRect, so the two must
        /// stay in step.
        /// </summary>
        private Rectangle GetCloseButtonRect()
        {
            int rightEdge = (int)_position.X + WindowWidth - 18 - 6;
            int topEdge = (int)_position.Y + 6;
            return new Rectangle(rightEdge, topEdge, 18, 18);
        }
        
        /// <summary>
        /// Runs in this order: effects animation and portrait upload (even while hidden), Escape,
        /// close button, click claiming, dragging, hover and tooltip, buying, paging, then storing
        /// the mouse state. Closing through Escape or the X returns early and skips the rest.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _qualityEffectLoader?.Update(dt);

            // Create portrait texture on main thread (GL requires main thread context)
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
                    Core.LogFile.Write($"[ShopWindow] Failed to create portrait texture: {ex.Message}");
                    // On failure the buffer is dropped and the flag cleared, so the upload is not
                    // retried every frame.
                    _pendingPortraitPixels = null;
                    _portraitReady = false;
                }
            }

            if (!_isVisible) return;
            
            // Keyboard: ESC to close
            if (keyState.IsKeyDown(Keys.Escape) && _previousKeyState.IsKeyUp(Keys.Escape))
            {
                Close();
                _clickConsumedThisFrame = true;
                _previousKeyState = keyState;
                return;
            }
            _previousKeyState = keyState;
            
            int mouseX = mouseState.X;
            int mouseY = mouseState.Y;
            
            // Close button
            var closeButtonRect = GetCloseButtonRect();
            _closeButtonHovered = closeButtonRect.Contains(mouseX, mouseY);
            
            // The X is checked before anything else, so a click on it does not also start a drag
            // or flip a page.
            if (mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (_closeButtonHovered)
                {
                    Close();
                    _clickConsumedThisFrame = true;
                    _previousMouseState = mouseState;
                    return;
                }
            }
            
            // Click claiming
            if (mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released &&
                IsMouseOver(mouseX, mouseY))
            {
                _clickConsumedThisFrame = true;
            }
            
            // Dragging
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                // A drag starts only on a fresh press. It can start on the right panel's title
                // strip, from X + 160 to X + 406 and Y to Y + 40, which stops 30 pixels short of
                // the right edge where the X sits. It can also start anywhere on the left panel.
                if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    bool overRightTitle = mouseX >= _position.X + PortraitPanelWidth &&
                                           mouseX < _position.X + PortraitPanelWidth + ContentWidth - 30 &&
                                           mouseY >= _position.Y &&
                                           mouseY < _position.Y + TitleBarHeight;
                    bool overLeftPanel = mouseX >= _position.X && mouseX < _position.X + PortraitPanelWidth &&
                                          mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
                    if (overRightTitle || overLeftPanel)
                    {
                        _isDragging = true;
                        _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
                    }
                }
                
                if (_isDragging)
                {
                    // Move by pixel delta, no screen boundary constraints
                    // Boundary clamping can create artificial locks when window fills the screen
                    _position = new Vector2(mouseX - _dragOffset.X, mouseY - _dragOffset.Y);
                }
            }
            else
            {
                // Releasing the left button always ends the drag.
                _isDragging = false;
            }
            
            // Slot hover detection
            _hoveredSlot = GetSlotAtPosition(mouseX, mouseY);
            
            // Update tooltip item when hovering over a slot
            if (_hoveredSlot >= 0)
            {
                // Example: page 1, slot 3 gives 1 × 35 + 3 = 38. Slots past the end of the list on
                // the last page give no tooltip.
                int trueIndex = _currentPage * MaxDisplaySlots + _hoveredSlot;
                if (trueIndex < _displayItems.Count)
                {
                    uint itemId = _displayItems[trueIndex];
                    // A fresh display item is built each frame the cursor rests on a filled slot.
                    _tooltipItem = CreateShopGameItem(itemId);
                    // Offset 15 pixels down and right so the tooltip does not sit under the
                    // cursor.
                    _tooltipPosition = new Vector2(mouseX + 15, mouseY + 15);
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
            
            // Right-click on item slot to buy (C3-style: right-click = instant buy)
            if (mouseState.RightButton == ButtonState.Pressed &&
                _previousMouseState.RightButton == ButtonState.Released)
            {
                if (_hoveredSlot >= 0)
                {
                    int trueIndex = _currentPage * MaxDisplaySlots + _hoveredSlot;
                    if (trueIndex < _displayItems.Count)
                    {
                        // Marks the bought slot with the gold highlight until the page changes or
                        // another slot is bought.
                        _selectedSlot = _hoveredSlot;
                        uint itemId = _displayItems[trueIndex];
                        OnBuyItem?.Invoke(_shopNpcUid, itemId, 1);
                        Audio.SoundManager.Instance.PlayItemPickup();
                        Core.LogFile.Write($"[ShopWindow] Buy request: item {itemId} from NPC {_shopNpcUid}");
                    }
                }
            }
            
            // Page navigation buttons (child coords + parent offset)
            int prevButtonScreenX = (int)_position.X + PortraitPanelWidth + PrevButtonX;
            int buttonScreenY = (int)_position.Y + PageButtonY;
            int nextButtonScreenX = (int)_position.X + PortraitPanelWidth + NextButtonX;
            
            // Hover can be true only when the button is actually drawn: Prev needs a page above 0
            // and Next needs a page before the last. Clicks where a hidden button would be do
            // nothing, which keeps _currentPage within 0 to _totalPages - 1.
            _prevButtonHovered = _totalPages > 1 && _currentPage > 0 &&
                mouseX >= prevButtonScreenX && mouseX < prevButtonScreenX + PageButtonWidth &&
                mouseY >= buttonScreenY && mouseY < buttonScreenY + PageButtonHeight;
            _nextButtonHovered = _totalPages > 1 && _currentPage < _totalPages - 1 &&
                mouseX >= nextButtonScreenX && mouseX < nextButtonScreenX + PageButtonWidth &&
                mouseY >= buttonScreenY && mouseY < buttonScreenY + PageButtonHeight;
            
            // Changing page clears the selection, because the page-relative highlight would
            // otherwise mark an unrelated item.
            if (mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (_prevButtonHovered) { _currentPage--; _selectedSlot = -1; _clickConsumedThisFrame = true; }
                else if (_nextButtonHovered) { _currentPage++; _selectedSlot = -1; _clickConsumedThisFrame = true; }
            }
            
            // Stored last, so the next frame's edge tests compare against this frame's buttons.
            _previousMouseState = mouseState;
        }
        
        /// <summary>
        /// Maps a screen point to a page-relative slot index, or -1 when the point is outside the
        /// grid or in a row gap.
        /// </summary>
        private int GetSlotAtPosition(int mouseX, int mouseY)
        {
            // Grid origin in screen coords
            int childOriginX = (int)_position.X + PortraitPanelWidth + SlotStartX;
            int childOriginY = (int)_position.Y + SlotStartY;
            
            // Points left of or above the grid are rejected first, because integer division
            // truncates toward zero and small negative offsets would otherwise land in column or
            // row 0.
            if (mouseX < childOriginX || mouseY < childOriginY) return -1;
            
            int col = (mouseX - childOriginX) / SlotPitchX;
            int row = (mouseY - childOriginY) / SlotPitchY;
            
            if (col < 0 || col >= SlotsPerRow || row < 0 || row >= SlotRows)
                return -1;
            
            // Verify within slot bounds
            int slotX = childOriginX + col * SlotPitchX;
            int slotY = childOriginY + row * SlotPitchY;
            // Only the one-pixel row gap can fail this test. A grid-relative point at (90, 50)
            // gives column 2, row 1 and slot 7, while y = 43 gives row 0 and fails because 43 >=
            // 43.
            if (mouseX >= slotX + SlotWidth || mouseY >= slotY + SlotHeight)
                return -1;
            
            return row * SlotsPerRow + col;
        }
        
        /// <summary>
        /// Builds a display-only item for the tooltip, with UID 0. Durability is the type's
        /// maximum, or 0 when the item type is unknown.
        /// </summary>
        private static GameItem CreateShopGameItem(uint itemId)
        {
            var itemType = ItemTypeLoader.GetItemType(itemId);
            return new GameItem
            {
                UID = 0,
                ItemID = itemId,
                Durability = itemType?.MaxDurability ?? 0,
                MaxDurability = itemType?.MaxDurability ?? 0,
                StackSize = 1,
                Color = ItemColor.None
            };
        }
        
        /// <summary>
        /// Draws nothing unless visible with a shop open. It takes no input and only reads state
        /// set by Update, so a frame without Update shows stale hover and tooltip state.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible || _currentShop == null) return;

            // Uses the game's Cinzel font system when a Game1 instance provides one, otherwise the
            // font system passed in.
            var cinzel = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            var smallFont = fontSystem.GetFont(12f);
            var tinyFont = fontSystem.GetFont(10f);
            var tooltipFont = fontSystem.GetFont(9f);

            int x = (int)_position.X;
            int y = (int)_position.Y;

            // Right panel left edge
            int rightX = x + PortraitPanelWidth;

            // === LEFT PANEL: NPC Portrait ===
            var leftPanelRect = new Rectangle(x, y, PortraitPanelWidth, WindowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, leftPanelRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Draw NPC portrait
            if (_portraitTexture != null && !_portraitTexture.IsDisposed)
            {
                // The portrait is scaled to a fixed height of 393 pixels, with width from its
                // aspect ratio, and anchored to the window bottom. It is centred, so a wide image
                // extends past the panel: 300×600 gives a width of 196 and an X offset of -18.
                int portraitHeight = 393;
                float aspect = (float)_portraitTexture.Width / _portraitTexture.Height;
                int portraitWidth = (int)(portraitHeight * aspect);
                int portraitX = x + (PortraitPanelWidth - portraitWidth) / 2;
                int portraitY = y + WindowHeight - portraitHeight;
                spriteBatch.Draw(_portraitTexture, new Rectangle(portraitX, portraitY, portraitWidth, portraitHeight), Color.White);
            }
            else
            {
                // Silhouette placeholder
                int placeholderW = 96;
                int placeholderH = 262;
                int placeholderX = x + (PortraitPanelWidth - placeholderW) / 2;
                int placeholderY = y + WindowHeight - placeholderH - 20;
                spriteBatch.Draw(pixel, new Rectangle(placeholderX, placeholderY, placeholderW, placeholderH), new Color(40, 35, 50, 60));
            }

            // NPC name in bottom third
            var namePanelFont = cinzel.GetFont(13f);
            var nameSize = namePanelFont.MeasureString(_npcName);
            // The name is centred 30 pixels above the window bottom, drawn after the portrait so
            // it appears on top.
            float nameX = x + (PortraitPanelWidth - nameSize.X) / 2;
            int nameY = y + WindowHeight - 30;
            ProceduralUI.DrawTextSmooth(spriteBatch, namePanelFont, _npcName, new Vector2(nameX, nameY), _theme.Palette.InkDark);

            // === RIGHT PANEL: Shop Window ===
            var rightPanelRect = new Rectangle(rightX, y, ContentWidth, WindowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, rightPanelRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // "MERCHANT" cartouche at top center
            var cartoucheRect = new Rectangle(rightPanelRect.X + (rightPanelRect.Width - 180) / 2, rightPanelRect.Y - 16, 180, 32);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, cartoucheRect, _theme.Palette, "MERCHANT", cinzel);

            // Divider
            spriteBatch.Draw(pixel, new Rectangle(rightX + 8, y + DividerY - 1, ContentWidth - 16, 1), _theme.Palette.Gold);

            // X close button
            var closeButtonRectDraw = new Rectangle(
                rightPanelRect.Right - 18 - 6,
                rightPanelRect.Y + 6, 18, 18);
            var closeButtonState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, closeButtonRectDraw, _theme.Palette, closeButtonState);
            var closeTextFont = cinzel.GetFont(13f);
            var xMeasure = closeTextFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeTextFont, "X",
                new Vector2(closeButtonRectDraw.X + (closeButtonRectDraw.Width - xMeasure.X) / 2,
                            closeButtonRectDraw.Y + (closeButtonRectDraw.Height - xMeasure.Y) / 2 - 1),
                _theme.Palette.InkDark);

            // === Item Slots (7x5 grid) ===
            DrawItemSlots(spriteBatch, pixel, tinyFont, tooltipFont, rightX, y);
            spriteBatch.End();

            // Draw quality effects BEFORE items (so item icons render on top)
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, depthStencilState: null, rasterizerState: null);
            DrawQualityEffects(spriteBatch, rightX, y);
            spriteBatch.End();

            // Resume normal rendering for item icons and bottom bar
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, depthStencilState: null, rasterizerState: null);
            DrawItemIcons(spriteBatch, pixel, tinyFont, tooltipFont, rightX, y);

            // === Bottom Bar: currency display ===
            DrawCurrencyInfo(spriteBatch, pixel, cinzel, smallFont, rightX, y);

            // Draw tooltip on top of everything else
            if (_tooltipItem != null)
            {
                var vp = spriteBatch.GraphicsDevice.Viewport;
                var tooltipItemData = ItemTypeLoader.GetItemType(_tooltipItem.ItemID);
                var tooltipPrice = tooltipItemData?.Price;
                var tooltipCurrency = _currentShop?.MoneyTypeName;
                ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, fontSystem, _tooltipItem,
                    _tooltipPosition, vp.Width, vp.Height, _iconLoader, _qualityEffectLoader,
                    tooltipPrice, tooltipCurrency);
            }
        }

        /// <summary>
        /// Draws all 35 slot frames whatever the item count. The gold selection highlight wins over
        /// hover, and the hover highlight appears only on filled slots.
        /// </summary>
        private void DrawItemSlots(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, SpriteFontBase tinyFont, int x, int y)
        {
            int origin = x + SlotStartX;
            int originY = y + SlotStartY;
            int displayStartIndex = _currentPage * MaxDisplaySlots;
            
            for (int row = 0; row < SlotRows; row++)
            {
                for (int col = 0; col < SlotsPerRow; col++)
                {
                    int slotIndex = row * SlotsPerRow + col;
                    int slotX = origin + col * SlotPitchX;
                    int slotY = originY + row * SlotPitchY;
                    var slotRect = new Rectangle(slotX, slotY, SlotWidth, SlotHeight);
                    
                    ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, _theme.Palette, _theme.NoiseTexture);
                    
                    if (slotIndex == _selectedSlot)
                        spriteBatch.Draw(pixel, slotRect, new Color(255, 215, 0, 60));
                    else if (slotIndex == _hoveredSlot && (displayStartIndex + slotIndex) < _displayItems.Count)
                        spriteBatch.Draw(pixel, slotRect, new Color(255, 255, 255, 30));
                }
            }
        }
        
        /// <summary>
        /// Draws a glow only for items whose quality is at least NormalPlus, whose type is known
        /// and flagged for the effect, and whose quality has a loaded effect. The glow fills the
        /// slot inset by one pixel.
        /// </summary>
        private void DrawQualityEffects(SpriteBatch spriteBatch, int x, int y)
        {
            if (_qualityEffectLoader == null) return;

            int origin = x + SlotStartX;
            int originY = y + SlotStartY;
            int displayStartIndex = _currentPage * MaxDisplaySlots;

            // Stops at the first index past the list, so a partial last page draws only its filled
            // slots.
            for (int i = 0; i < 35; i++)
            {
                int trueIndex = displayStartIndex + i;
                if (trueIndex >= _displayItems.Count) break;
                
                uint itemId = _displayItems[trueIndex];
                var quality = GameItem.GetQuality(itemId);
                if (quality < ItemQuality.NormalPlus) continue; // NormalPlus (6) and above
                var itemType = ItemTypeLoader.GetItemType(itemId);
                if (itemType == null || !itemType.HasQualityEffect) continue;
                if (!_qualityEffectLoader.HasEffect(quality)) continue;

                int row = i / SlotsPerRow;
                int col = i % SlotsPerRow;
                int slotX = origin + col * SlotPitchX;
                int slotY = originY + row * SlotPitchY;
                var iconRect = new Rectangle(slotX + 1, slotY + 1, SlotWidth - 2, SlotHeight - 2);
                _qualityEffectLoader.DrawEffect(spriteBatch, quality, iconRect);
            }
        }
        
        /// <summary>
        /// Draws variant 0 of each item's icon when the loader has it. Otherwise it draws a
        /// coloured square chosen from the item ID, with the ID's last three digits centred on it.
        /// </summary>
        private void DrawItemIcons(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, SpriteFontBase tinyFont, int x, int y)
        {
            int origin = x + SlotStartX;
            int originY = y + SlotStartY;
            int displayStartIndex = _currentPage * MaxDisplaySlots;
            
            for (int i = 0; i < 35; i++)
            {
                int trueIndex = displayStartIndex + i;
                if (trueIndex >= _displayItems.Count) break;
                
                uint itemId = _displayItems[trueIndex];
                int row = i / SlotsPerRow;
                int col = i % SlotsPerRow;
                int slotX = origin + col * SlotPitchX;
                int slotY = originY + row * SlotPitchY;
                
                bool iconDrawn = false;
                if (_iconLoader != null)
                {
                    var iconTexture = _iconLoader.GetIcon(itemId, 0) as Texture2D;
                    if (iconTexture != null)
                    {
                        int iconOffsetX = (SlotWidth - IconDisplaySize) / 2;
                        int iconOffsetY = (SlotHeight - IconDisplaySize) / 2;
                        var iconRect = new Rectangle(slotX + iconOffsetX, slotY + iconOffsetY, IconDisplaySize, IconDisplaySize);
                        spriteBatch.Draw(iconTexture, iconRect, Color.White);
                        iconDrawn = true;
                    }
                }
                
                if (!iconDrawn)
                {
                    int iconOffsetX = (SlotWidth - IconDisplaySize) / 2;
                    int iconOffsetY = (SlotHeight - IconDisplaySize) / 2;
                    var iconRect = new Rectangle(slotX + iconOffsetX, slotY + iconOffsetY, IconDisplaySize, IconDisplaySize);
                    Color itemColor = GetFallbackItemColor(itemId);
                    spriteBatch.Draw(pixel, iconRect, itemColor);
                    
                    // Example: item 410123 shows "123".
                    string shortId = (itemId % 1000).ToString();
                    var idSize = smallFont.MeasureString(shortId);
                    smallFont.DrawText(spriteBatch, shortId,
                        new Vector2(slotX + iconOffsetX + (IconDisplaySize - idSize.X) / 2,
                                   slotY + iconOffsetY + (IconDisplaySize - idSize.Y) / 2),
                        Color.White);
                }
            }
        }
        
        /// <summary>
        /// Draws the bottom bar: page controls only when there is more than one page, then the buy
        /// hint, the item count and the currency plate.
        /// </summary>
        private void DrawCurrencyInfo(SpriteBatch spriteBatch, Texture2D pixel, FontSystem cinzel, SpriteFontBase font, int x, int y)
        {
            if (_currentShop == null) return;
            
            // Page controls in bottom bar
            if (_totalPages > 1)
            {
                int prevBtnX = x + SlotStartX;
                int btnY = y + PageButtonY;
                int nextBtnX = x + NextButtonX;
                
                if (_currentPage > 0)
                {
                    var prevRect = new Rectangle(prevBtnX, btnY, PageButtonWidth, PageButtonHeight);
                    ProceduralUI.DrawButton(spriteBatch, pixel, prevRect, _theme.Palette, _prevButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
                    var prevFont = cinzel.GetFont(11f);
                    const string prevLabel = "< Prev";
                    var prevSize = prevFont.MeasureString(prevLabel);
                    ProceduralUI.DrawTextSmooth(spriteBatch, prevFont, prevLabel,
                        new Vector2(prevBtnX + (PageButtonWidth - prevSize.X) / 2, btnY + (PageButtonHeight - prevSize.Y) / 2),
                        _theme.Palette.InkDark);
                }
                
                // One-based display, so the second of three pages reads "2/3".
                string pageLabel = $"{_currentPage + 1}/{_totalPages}";
                var pageLabelSize = font.MeasureString(pageLabel);
                int midX = x + ContentWidth / 2;
                font.DrawText(spriteBatch, pageLabel,
                    new Vector2(midX - pageLabelSize.X / 2, y + PageButtonY + (PageButtonHeight - pageLabelSize.Y) / 2),
                    _theme.Palette.InkDark);
                
                if (_currentPage < _totalPages - 1)
                {
                    var nextRect = new Rectangle(nextBtnX, btnY, PageButtonWidth, PageButtonHeight);
                    ProceduralUI.DrawButton(spriteBatch, pixel, nextRect, _theme.Palette, _nextButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
                    var nextFont = cinzel.GetFont(11f);
                    const string nextLabel = "Next >";
                    var nextSize = nextFont.MeasureString(nextLabel);
                    ProceduralUI.DrawTextSmooth(spriteBatch, nextFont, nextLabel,
                        new Vector2(nextBtnX + (PageButtonWidth - nextSize.X) / 2, btnY + (PageButtonHeight - nextSize.Y) / 2),
                        _theme.Palette.InkDark);
                }
            }
            
            // Right-click hint in bottom bar
            const string hintText = "Right-click to buy";
            var hintSize = font.MeasureString(hintText);
            int hintX = x + ContentWidth / 2;
            font.DrawText(spriteBatch, hintText,
                new Vector2(hintX - hintSize.X / 2, y + HintY),
                _theme.Palette.InkDark);

            // Item count on right
            string countText = $"{_displayItems.Count} item{(_displayItems.Count == 1 ? "" : "s")}";
            var countSize = font.MeasureString(countText);
            font.DrawText(spriteBatch, countText,
                new Vector2(x + ContentWidth - countSize.X - 14, y + HintY + 18),
                new Color(_theme.Palette.InkDark, 0.5f));

            DrawCurrencyPlate(spriteBatch, pixel, cinzel, x, y);
        }

        /// <summary>
        /// A plate anchored 14 pixels from the right panel's bottom-right corner, sized from the
        /// measured text. The currency name is upper-cased, cut to 8 characters and shown as
        /// "SILVER" when null. The balance area always shows the fixed dash string in gold.
        /// </summary>
        private void DrawCurrencyPlate(SpriteBatch spriteBatch, Texture2D pixel, FontSystem cinzel, int x, int y)
        {
            if (_currentShop == null) return;

            string moneyName = (_currentShop.MoneyTypeName ?? "SILVER").ToUpperInvariant();
            if (moneyName.Length > 8) moneyName = moneyName.Substring(0, 8);

            var nameFont = cinzel.GetFont(13f);
            var balanceFont = cinzel.GetFont(14f);

            var nameSize = nameFont.MeasureString(moneyName);
            string balanceText = "——";
            var balanceSize = balanceFont.MeasureString(balanceText);

            int kickPadding = 8;
            int iconSize = 24;
            int innerGap = 4;
            int rightPadding = 10;
            // Width = name + 8 + 24 (icon) + 4 + balance + 2 × 10 padding; height is the taller
            // text plus 10.
            int plateW = (int)nameSize.X + kickPadding + iconSize + innerGap + (int)balanceSize.X + rightPadding * 2;
            int plateH = (int)Math.Max(nameSize.Y, balanceSize.Y) + 10;

            int plateX = x + ContentWidth - 14 - plateW;
            int plateY = y + WindowHeight - plateH - 14;
            var plateRect = new Rectangle(plateX, plateY, plateW, plateH);

            // Local helper that centres a text of the given height vertically inside the plate.
            int textY(float textH) => (int)(plateRect.Y + (plateRect.Height - textH) / 2);

            spriteBatch.Draw(pixel, plateRect, _theme.Palette.ParchmentDark);

            var innerShadow = new Color(0, 0, 0, 130);
            var innerHighlight = new Color(255, 230, 180, 70);
            // Dark lines on the top and left and light lines on the bottom and right give the
            // plate a sunken look.
            spriteBatch.Draw(pixel, new Rectangle(plateRect.X + 1, plateRect.Y + 1, plateRect.Width - 2, 1), innerShadow);
            spriteBatch.Draw(pixel, new Rectangle(plateRect.X + 1, plateRect.Y + 1, 1, plateRect.Height - 2), innerShadow);
            spriteBatch.Draw(pixel, new Rectangle(plateRect.X + 1, plateRect.Bottom - 2, plateRect.Width - 2, 1), innerHighlight);
            spriteBatch.Draw(pixel, new Rectangle(plateRect.Right - 2, plateRect.Y + 1, 1, plateRect.Height - 2), innerHighlight);

            DrawBorder(spriteBatch, pixel, plateRect.X, plateRect.Y, plateRect.Width, plateRect.Height, _theme.Palette.Gold, 1);

            // Laid out from the right: the balance ends at the right padding, the icon sits 4
            // pixels to its left, and the name starts at the left padding.
            int balanceRight = plateRect.Right - rightPadding - (int)balanceSize.X;
            int iconLeft = balanceRight - innerGap - iconSize;
            int nameLeft = plateRect.X + rightPadding;

            ProceduralUI.DrawTextSmooth(spriteBatch, nameFont, moneyName,
                new Vector2(nameLeft, textY(nameSize.Y)), _theme.Palette.InkDark);

            // Money types 1 and 3 share the Cps icon, 2 uses Rewards, and any other value,
            // including 0, uses Silver.
            UiIcon currencyIcon = _currentShop.MoneyType switch
            {
                1 => UiIcon.Cps,
                2 => UiIcon.Rewards,
                3 => UiIcon.Cps,
                _ => UiIcon.Silver,
            };
            UiIcons.Draw(spriteBatch, currencyIcon, new Rectangle(iconLeft, plateRect.Y + (plateRect.Height - iconSize) / 2, iconSize, iconSize));

            ProceduralUI.DrawTextSmooth(spriteBatch, balanceFont, balanceText,
                new Vector2(balanceRight, textY(balanceSize.Y)), new Color(255, 215, 0));
        }
        
        /// <summary>
        /// Integer division truncates: 2,500,000 gives "2M", 1,500 gives "1K" and 999 gives "999".
        /// </summary>
        private static string FormatPrice(uint price)
        {
            if (price >= 1000000)
                return $"{price / 1000000}M";
            if (price >= 1000)
                return $"{price / 1000}K";
            return price.ToString();
        }
        
        /// <summary>
        /// Draws four strips inside the rectangle, so the border grows inward and the corners are
        /// drawn twice.
        /// </summary>
        private void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
            spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
        }
        
        /// <summary>
        /// The type code is the ID divided by 100000, for example 410123 / 100000 = 4. Codes with
        /// no case use the default blue-grey.
        /// </summary>
        private static Color GetFallbackItemColor(uint itemId)
        {
            uint typeCode = itemId / 100000;
            switch (typeCode)
            {
                case 1: return new Color(139, 90, 43);     // Helmets - brown
                case 2: return new Color(100, 100, 100);   // Armor - gray
                case 3: return new Color(70, 70, 70);      // Weapons - dark gray
                case 4: return new Color(60, 60, 80);      // Shields - blue-gray
                case 5: return new Color(80, 60, 60);      // Bow - reddish
                case 10: return new Color(255, 215, 0);    // Accessories - gold
                case 30: return new Color(139, 69, 19);    // Chests - dark brown
                case 40: return new Color(34, 139, 34);    // Potions - green
                default: return new Color(80, 80, 100);
            }
        }

        bool IUiSurface.UiVisible => IsVisible;

        /// <summary>
        /// Extends 16 pixels above the window so the cartouche drawn there counts as part of the
        /// surface.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle(
            (int)_position.X,
            (int)_position.Y - 16,
            PortraitPanelWidth + ContentWidth,
            WindowHeight + 16);

        /// <summary>
        /// A 16-pixel strip along the top of UiBounds, covering the cartouche band, starting 8
        /// pixels in. Its width is 436 - 56 = 380, floored at 0.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(
            ((IUiSurface)this).UiBounds.X + 8,
            ((IUiSurface)this).UiBounds.Y,
            Math.Max(0, ((IUiSurface)this).UiBounds.Width - SlotStartY),
            16);

        /// <summary>
        /// Moves by the given delta with no clamping; this path is separate from the drag handling
        /// inside Update.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
