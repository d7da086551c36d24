/*
 * Runs a vendor shop window that lists up to 20 items for sale, scrolls eight rows at a time,
 * shows a tooltip for the hovered row, and asks for confirmation before raising OnBuyItem on a
 * left-click on Buy or a right-click on a row. Initialize runs once to build the icon loader, the
 * quality effect loader and the confirmation dialog. Open resets the list, AddItem and RemoveItem
 * fill it, and then Update and Draw run each frame. Update writes the hover, tooltip and scroll
 * fields that Draw only reads, so Draw shows the state of the last Update. _previousMouseState
 * carries the last frame's mouse so presses and wheel moves are seen as edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// Multi-item vendor browse window with parchment/brass UI.
/// Shows all items for sale simultaneously, click to buy.
/// </summary>
public class VendorBrowseWindow : IUiSurface
{
    bool IUiSurface.UiVisible => IsVisible;
    /// <summary>
    /// The bounds reach 16 px above the panel so they include the title cartouche, which Draw
    /// places at Y - 16.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
    /// <summary>
    /// The drag strip is that 16 px band above the panel, inset 8 px on the left and 56 px narrower
    /// than the bounds, clamped at zero width; with the 380 px window it is 324 px wide.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y,
        Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    private readonly Theme _theme;

    /// <summary>
    /// One listing as received for the vendor; ItemUID is the key that AddItem and RemoveItem match
    /// on.
    /// </summary>
    public class BrowseItem
    {
        public uint ItemUID;
        public uint VendorUID;
        public uint Cost;
        public uint ItemID;
        public ushort Durability;
        public ushort MaxDurability;
        public ushort CostType;

        public byte Plus;
        public byte Bless;
        public byte Enchant;
        public byte SocketOne;
        public byte SocketTwo;
        public byte Effect;
        public byte Bound;
        public byte Locked;

        /// <summary>
        /// Cost, CostType and VendorUID are not carried into GameItem, so Draw passes the price and
        /// currency to the tooltip separately; the socket and effect bytes are cast straight to
        /// their enums, and any nonzero Bound becomes true.
        /// </summary>
        public GameItem ToGameItem() => new GameItem
        {
            UID = ItemUID,
            ItemID = ItemID,
            Durability = Durability,
            MaxDurability = MaxDurability,
            Plus = Plus,
            Bless = Bless,
            Enchant = Enchant,
            SocketOne = (GemType)SocketOne,
            SocketTwo = (GemType)SocketTwo,
            Effect = (ItemEffect)Effect,
            Bound = Bound != 0,
            Locked = Locked
        };
    }
    private bool _isVisible;
    private Vector2 _position;
    private bool _isDragging;
    private Vector2 _dragOffset;
    /// <summary>
    /// Last frame's mouse, compared against the current one to find fresh presses and the wheel
    /// delta.
    /// </summary>
    private MouseState _previousMouseState;
    /// <summary>
    /// Only Update sets this, and only ResetClickConsumedFlag clears it, so it stays true until the
    /// caller resets it.
    /// </summary>
    private bool _clickConsumedThisFrame;
    /// <summary>
    /// Index of the first item shown in the list, clamped in Update to 0 through max(0, count - 8).
    /// </summary>
    private int _scrollOffset;
    
    // Vendor info
    private uint _vendorNpcUID;
    private string _vendorName = "";
    
    // Items for sale
    private List<BrowseItem> _items = new();
    /// <summary>
    /// Both hover fields hold indexes into _items, not visible row numbers, and -1 means nothing
    /// hovered.
    /// </summary>
    private int _hoveredRow = -1;
    private int _hoveredBuyRow = -1; // Separate tracking for buy button
    private ItemIconLoader? _iconLoader;
    private QualityEffectLoader? _qualityEffectLoader;
    
    // Tooltip state
    private BrowseItem? _tooltipItem;
    private Vector2 _tooltipPosition;

    // Close button
    private bool _closeButtonHovered;

    // Confirmation popup state
    private ConfirmationDialog? _confirmDialog;

    // Geometry (mirrors PickupWindow exactly)
    private const int WindowWidth = 380, TitleBarHeight = 36, MaxSlots = 20, BorderWidth = 2;
    // Scrollable item list
    private const int ListStartY = 48;
    private const int RowHeight = 46; // Taller rows for 38px icon
    private const int RowPadding = 2;
    private const int IconSize = 38; // Bigger icons
    private const int VisibleRows = 8; // 8 visible rows with scrollbar
    private const int ListPadX = 8; // padding from window edges
    private const int BuyButtonWidth = 50;
    private const int BuyButtonHeight = 28;
    private const int FooterHeight = 48; // Footer with info text

    // Computed heights
    private static readonly int ListHeight = VisibleRows * (RowHeight + RowPadding); // 8*48=384
    /// <summary>
    /// 48 + 384 + 48 = 480 px; the literal 48 matches ListStartY, and this height drives hit
    /// testing, screen clamping and the footer position.
    /// </summary>
    private static readonly int WindowHeight = 48 + ListHeight + FooterHeight; // title + list + footer

    /// <summary>
    /// Event fired when player clicks Buy on an item
    /// </summary>
    public event Action<uint, uint>? OnBuyItem; // (itemUID, vendorUID)

    public bool IsVisible => _isVisible;
    public uint VendorNpcUID => _vendorNpcUID;
    public bool ClickConsumedThisFrame => _clickConsumedThisFrame;

    public VendorBrowseWindow(Theme theme)
    {
        _theme = theme;
        _position = new Vector2(300, 100);
    }

    /// <summary>
    /// Initialize with graphics device and load item icons - matching PickupWindow/ItemContextWindow pattern
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
    {
        // Until this runs, _iconLoader and _confirmDialog are null, so rows draw placeholder
        // squares and buy clicks open no dialog and buy nothing.
        var texLoader = new TextureLoader(graphicsDevice);
        
        // Create texture loader function - tries pipeline content first, then direct file
        Func<string, Texture2D?> textureLoaderFunc = (path) =>
        {
            // Any exception while loading is swallowed and the loader returns null, which the icon
            // loader receives as a missing texture.
            try
            {
                // Try to load from pipeline content if available
                if (GameContentManager.IsInitialized)
                {
                    // Extract content name from path
                    // e.g. "D:\Client\Content\icons\..." -> "icons\..."
                    var contentName = path;
                    // Strips everything up to and including "Content", for example
                    // "D:\Client\Content\icons\a.dds" becomes "icons\a.dds" and then
                    // "icons/a.dds"; a path without it is passed through with only slashes
                    // changed.
                    if (path.Contains("Content"))
                    {
                        int contentIdx = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                        contentName = path.Substring(contentIdx + "Content".Length).TrimStart('\\', '/');
                    }
                    // Normalize to forward slashes for pipeline asset path
                    contentName = contentName.Replace('\\', '/');
                    var tex = texLoader.LoadTextureFromContent(contentName);
                    // Textures from both sources go through EnsurePremultiplied before they are
                    // returned.
                    if (tex != null) return texLoader.EnsurePremultiplied(tex);
                }
                
                // Fallback to direct file load for disk-only files
                if (ContentFile.Exists(path))
                {
                    var tex = texLoader.LoadTexture(path, false);
                    if (tex != null) return texLoader.EnsurePremultiplied(tex);
                }
            }
            catch { }
            return null;
        };
        
        // Initialize ItemIconLoader with ANI lookup support
        _iconLoader = new ItemIconLoader();

        // The icon index is looked up in three steps: ini text from the content manager, then the
        // ini file on disk, then the older items folder.
        var minIconIni = GameContentManager.ReadText("config/ItemMinIcon.ini");
        if (minIconIni != null)
        {
            // Each lambda wraps the texture loader as Func<string, object?>, since the icon loader
            // takes an object-returning delegate and DrawItemList casts the result back with "as
            // Texture2D".
            _iconLoader.InitializeWithAniContent(
                minIconIni,
                contentRootPath,
                (Func<string, object?>)(path => textureLoaderFunc(path)));
        }
        else
        {
            var iconIniPath = Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
            if (ContentFile.Exists(iconIniPath))
            {
                _iconLoader.InitializeWithAni(iconIniPath, contentRootPath, (Func<string, object?>)(path => textureLoaderFunc(path)));
            }
            else
            {
                // Fallback to legacy items folder
                var itemsPath = Path.Combine(contentRootPath, "items");
                _iconLoader.Initialize(itemsPath, (Func<string, object?>)(path => textureLoaderFunc(path)));
            }
        }
        
        // Initialize quality effect loader for animated borders
        _qualityEffectLoader = new QualityEffectLoader();
        // Animated quality borders are loaded here and passed to the tooltip renderer in Draw.
        _qualityEffectLoader.Initialize(graphicsDevice, contentRootPath);
        
        // Initialize confirmation dialog
        _confirmDialog = new ConfirmationDialog();
    }

    /// <summary>
    /// Open the browse window for review
    /// </summary>
    public void Open(uint vendorNpcUID, string vendorName)
    {
        // The list is emptied here, so items must be added after Open; position, drag state and
        // the previous mouse state are kept from before.
        _vendorNpcUID = vendorNpcUID;
        _vendorName = vendorName;
        _items.Clear();
        _hoveredRow = -1;
        _hoveredBuyRow = -1;
        _tooltipItem = null;
        _scrollOffset = 0;
        _isVisible = true;
    }

    /// <summary>
    /// Close the window
    /// </summary>
    public void Close()
    {
        // Scroll offset and vendor UID stay as they are until the next Open resets them.
        _isVisible = false;
        _items.Clear();
        _tooltipItem = null;
    }

    /// <summary>
    /// Add an item to the browse list
    /// </summary>
    public void AddItem(BrowseItem item)
    {
        // Check if item with same UID already exists, update if so
        for (int i = 0; i < _items.Count; i++)
        {
            // A repeated ItemUID replaces the entry in place and keeps its row, even when the list
            // already holds MaxSlots items.
            if (_items[i].ItemUID == item.ItemUID)
            {
                _items[i] = item;
                return;
            }
        }
        
        // New items beyond 20 are dropped without notice.
        if (_items.Count < MaxSlots)
            _items.Add(item);
    }

    /// <summary>
    /// Remove an item from the browse list by UID
    /// </summary>
    public void RemoveItem(uint itemUID)
    {
        // Removes every entry with this UID; _scrollOffset is not clamped again here, only on the
        // next wheel move in Update.
        _items.RemoveAll(i => i.ItemUID == itemUID);
    }

    /// <summary>
    /// Ensure window is fully visible on screen
    /// </summary>
    public void ConstrainToScreen(int screenWidth, int screenHeight)
    {
        // Math.Min keeps the right and bottom edges on screen, and Math.Max wins when the screen
        // is smaller than the window, pinning it at 0; on a 600 px tall screen the top can go no
        // lower than 120. The cartouche band above the panel is not part of this clamp.
        float newX = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
        float newY = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
        _position = new Vector2(newX, newY);
    }

    /// <summary>
    /// Check if mouse is over this window (for input blocking)
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;
        // Half-open test on the panel only; the 16 px band above it that UiBounds includes does
        // not count here.
        return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
               mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
    }

    /// <summary>
    /// Call once per frame before Update, since Update only ever sets the flag.
    /// </summary>
    public void ResetClickConsumedFlag() => _clickConsumedThisFrame = false;

    private Rectangle GetCloseButtonRect()
    {
        // An 18 px square inset 6 px from the panel's top and right, so its left edge is X + 356.
        const int size = 18;
        const int pad = 6;
        int x = (int)_position.X + WindowWidth - size - pad;
        int y = (int)_position.Y + 6;
        return new Rectangle(x, y, size, size);
    }

    /// <summary>
    /// Update window input handling
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
    {
        // Always update effect loader for animation
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Effect animation and the dialog advance before the visibility check, so both keep
        // running while the window is hidden.
        _qualityEffectLoader?.Update(deltaTime);
        
        // Update confirmation dialog
        _confirmDialog?.Update(gameTime, mouseState, keyState);
        
        if (!_isVisible) return;

        int mouseX = mouseState.X;
        int mouseY = mouseState.Y;
        // True only on the frame the button goes down, so holding it does not repeat a click.
        bool leftJustClicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
        bool rightJustClicked = mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released;

        if (leftJustClicked && IsMouseOver(mouseX, mouseY))
            _clickConsumedThisFrame = true;

        // Close button
        var closeRect = GetCloseButtonRect();
        _closeButtonHovered = closeRect.Contains(mouseX, mouseY);
        if (leftJustClicked && _closeButtonHovered)
        {
            // The mouse state is stored before returning so the same press is not seen again next
            // frame.
            Close();
            _clickConsumedThisFrame = true;
            _previousMouseState = mouseState;
            return;
        }

        // Handle dragging from title bar
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // A drag starts only on a fresh press inside the panel's 36 px title bar; a press on
            // the close button has already returned above.
            if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released &&
                mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                mouseY >= _position.Y && mouseY < _position.Y + TitleBarHeight)
            {
                _isDragging = true;
                // The offset keeps the grab point under the cursor while the window follows it.
                _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
            }

            if (_isDragging)
                _position = new Vector2(mouseX - _dragOffset.X, mouseY - _dragOffset.Y);
        }
        else
        {
            // Releasing the button always ends a drag.
            _isDragging = false;
        }

        // Mouse wheel scrolling
        int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
        if (scrollDelta != 0 && IsMouseOver(mouseX, mouseY))
        {
            int maxScroll = Math.Max(0, _items.Count - VisibleRows);
            // With 12 items the offset can go from 0 to 4; with 8 or fewer it stays at 0.
            _scrollOffset = Math.Clamp(_scrollOffset - (scrollDelta > 0 ? 1 : -1), 0, maxScroll);
        }

        // Reset hover state
        _hoveredRow = -1;
        // Cleared each frame so leaving the list drops the highlight and tooltip.
        _hoveredBuyRow = -1;
        _tooltipItem = null;

        // Check item list hover with scroll offset
        int listStartX = (int)_position.X + ListPadX;
        int listStartY = (int)_position.Y + ListStartY;
        int listEndX = (int)_position.X + WindowWidth - ListPadX;
        int listEndY = listStartY + ListHeight;

        if (mouseX >= listStartX && mouseX < listEndX && mouseY >= listStartY && mouseY < listEndY)
        {
            // Each row plus its padding spans 48 px; a cursor 100 px below the list top gives 100
            // / 48 = 2, the third visible row, and with offset 3 that is item 5.
            int visibleIdx = (mouseY - listStartY) / (RowHeight + RowPadding);
            if (visibleIdx >= 0 && visibleIdx < VisibleRows)
            {
                int actualIdx = visibleIdx + _scrollOffset;
                // Visible rows past the end of a short list hover nothing.
                if (actualIdx >= 0 && actualIdx < _items.Count)
                {
                    _hoveredRow = actualIdx;
                    _tooltipItem = _items[actualIdx];
                    _tooltipPosition = new Vector2(mouseX + 15, mouseY + 15);

                    // Check buy button hover
                    int rowY = listStartY + visibleIdx * (RowHeight + RowPadding);
                    // Buy button geometry must match DrawItemList: 56 px in from the list's right
                    // end and (46 - 28) / 2 = 9 px below the row top.
                    int buyX = listEndX - BuyButtonWidth - 6;
                    int buyY = rowY + (RowHeight - BuyButtonHeight) / 2;
                    if (mouseX >= buyX && mouseX < buyX + BuyButtonWidth &&
                        mouseY >= buyY && mouseY < buyY + BuyButtonHeight)
                    {
                        _hoveredBuyRow = actualIdx;
                    }
                }
            }
        }

        // Handle left-click on buy button OR right-click on item list
        bool buyTriggered = (leftJustClicked && _hoveredBuyRow >= 0) || 
                            (rightJustClicked && _hoveredRow >= 0 && _hoveredRow < _items.Count);
        // A left-click triggers only on the Buy button and uses that row, while a right-click
        // anywhere on a row uses the hovered row.
        int targetIndex = leftJustClicked && _hoveredBuyRow >= 0 ? _hoveredBuyRow : _hoveredRow;
        if (buyTriggered && targetIndex >= 0 && targetIndex < _items.Count)
        {
            // The callback captures this BrowseItem, so a later list change does not change which
            // UID is bought, while _vendorNpcUID is read when Yes is pressed.
            var item = _items[targetIndex];
            
            // Show confirmation popup
            string itemName = ItemTypeLoader.GetItemType(item.ItemID)?.DisplayName ?? $"Item {item.ItemID}";
            // CostType 3 shows CPs and any other value shows Gold, the same rule used by the row
            // price and the tooltip.
            string currency = item.CostType == 3 ? "CPs" : "Gold";
            
            // The No choice has no callback, and the pickup sound plays after OnBuyItem has been
            // raised.
            _confirmDialog?.Show(
                $"Buy {itemName} for {item.Cost:N0} {currency}?",
                "Confirm Purchase",
                () => {
                    OnBuyItem?.Invoke(item.ItemUID, _vendorNpcUID);
                    SoundManager.Instance.PlayItemPickup();
                },
                null,
                "Yes",
                "No"
            );
            _clickConsumedThisFrame = true;
        }

        // Stored last so the next Update can detect edges against this frame.
        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Draw the browse window
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible) return;

        // List and title fonts come from Game1's Cinzel font system; the fontSystem parameter is
        // used only for the tooltip.
        var font = Game1.Instance.CinzelFontSystem.GetFont(20);
        var btnFont = Game1.Instance.CinzelFontSystem.GetFont(17);
        var smallFont = Game1.Instance.CinzelFontSystem.GetFont(13);
        var itemFont = Game1.Instance.CinzelFontSystem.GetFont(14); // Bigger item name font
        
        int x = (int)_position.X, y = (int)_position.Y;

        // Main bordered panel (matching PickupWindow exactly)
        var panelRect = new Rectangle(x, y, WindowWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, panelRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

        // Title cartouche
        var cartRect = new Rectangle(panelRect.X + (panelRect.Width - 180) / 2, panelRect.Y - 16, 180, 32);
        // The 180 x 32 cartouche is centred and starts 16 px above the panel, straddling its top
        // edge.
        ProceduralUI.DrawCartouche(spriteBatch, pixel, cartRect, _theme.Palette, "VENDOR", Game1.Instance.CinzelFontSystem);

        // Close button
        var closeRect = GetCloseButtonRect();
        ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette,
            _closeButtonHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal);
        var xFont = Game1.Instance.CinzelFontSystem.GetFont(13);
        var xLabelSize = xFont.MeasureString("X");
        // The X is centred in the close button and nudged up 1 px.
        ProceduralUI.DrawTextSmooth(spriteBatch, xFont, "X",
            new Vector2(closeRect.X + (closeRect.Width - xLabelSize.X) / 2, closeRect.Y + (closeRect.Height - xLabelSize.Y) / 2 - 1),
            _theme.Palette.InkDark);

        // Scrollable item list
        DrawItemList(spriteBatch, pixel, font, btnFont, itemFont, x, y);

        // Footer with info text (parchment area)
        int listY = y + ListStartY + ListHeight + 6; // Below scrollable list
        
        // Item count
        ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, $"{_items.Count} item(s) for sale", 
            new Vector2(x + ListPadX, listY), _theme.Palette.InkDark);
        
        // Instruction text
        smallFont.DrawText(spriteBatch, "Right-click or click Buy to purchase.", 
            new Vector2(x + ListPadX, listY + 18), 
            new Color(_theme.Palette.InkDark, 0.6f));

        // Draw tooltip last (on top)
        if (_tooltipItem != null)
        {
            // The tooltip is drawn after the list so it covers the rows, with the listing's own
            // price and currency overriding the item's.
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            var gameItem = _tooltipItem.ToGameItem();
            string currencyName = _tooltipItem.CostType == 3 ? "CPs" : "Gold";
            ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, fontSystem, gameItem,
                _tooltipPosition, viewport.Width, viewport.Height,
                _iconLoader, _qualityEffectLoader,
                overridePrice: _tooltipItem.Cost, priceCurrencyName: currencyName);
        }

        // Draw confirmation dialog on top of everything
        if (_confirmDialog != null && _confirmDialog.IsVisible)
        {
            // Drawn last of all so the dialog sits above the tooltip and the window.
            var confirmFont = Game1.Instance.CinzelFontSystem.GetFont(14);
            var confirmTitleFont = Game1.Instance.CinzelFontSystem.GetFont(16);
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            _confirmDialog.Draw(spriteBatch, pixel, confirmFont, confirmTitleFont, viewport.Width, viewport.Height);
        }
    }

    /// <summary>
    /// Draw the scrollable item list - PREMIUM STYLE
    /// </summary>
    private void DrawItemList(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase nameFont, SpriteFontBase priceFont, SpriteFontBase btnFont, int x, int y)
    {
        // Arguments bind by position, so the 20 px font draws names, the 17 px font draws prices
        // and the 14 px font draws the Buy label.
        int listX = x + ListPadX;
        int listY = y + ListStartY;
        int listW = WindowWidth - ListPadX * 2;
        
        // Background for list area - solid dark background
        spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight), _theme.Palette.ParchmentDark);

        // Draw visible rows with scroll offset
        int visibleCount = Math.Min(_items.Count - _scrollOffset, VisibleRows);
        for (int visIdx = 0; visIdx < visibleCount; visIdx++)
        {
            int idx = visIdx + _scrollOffset;
            var item = _items[idx];
            int rowY = listY + visIdx * (RowHeight + RowPadding);
            
            // Row background - highlight on hover
            var rowBgColor = idx == _hoveredRow 
                ? new Color(50, 60, 80, 220) // Highlighted
                : new Color(25, 32, 48, 180); // Normal - dark slate
            // The highlight compares the absolute item index against _hoveredRow, the value Update
            // computed.
            spriteBatch.Draw(pixel, new Rectangle(listX, rowY, listW, RowHeight), rowBgColor);
            
            // Bottom border line - subtle gold
            spriteBatch.Draw(pixel, new Rectangle(listX, rowY + RowHeight, listW, 2), new Color(_theme.Palette.Gold, 0.25f));

            // Item icon - bigger now
            int iconX = listX + 4;
            int iconY = rowY + 4;
            
            // A null loader or a result that is not a Texture2D falls back to a plain square of
            // the same size.
            var icon = _iconLoader?.GetIcon(item.ItemID) as Texture2D;
            if (icon != null)
            {
                spriteBatch.Draw(icon, new Rectangle(iconX, iconY, IconSize, IconSize), Color.White);
            }
            else
            {
                spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, IconSize, IconSize), _theme.Palette.ParchmentDark);
            }

            // Item name + quality info
            int textX = iconX + IconSize + 8;
            string itemName = GetItemDisplayName(item.ItemID);
            // Plus is added to the name, for example "+3", and only when it is above zero.
            if (item.Plus > 0) itemName += $" +{item.Plus}";
            
            // Quality color
            Color nameColor = GetQualityColor(item.ItemID);
            
            var nameTextPos = new Vector2(textX, rowY + 2);
            DrawTextWithGlow(spriteBatch, nameFont, itemName, nameTextPos, nameColor);

            // Price with currency (CPs or Gold)
            string currency = item.CostType == 3 ? "CPs" : "Gold";
            string priceText = $"{FormatPrice(item.Cost)} {currency}";
            Color priceColor = item.CostType == 3 
                ? new Color(100, 180, 255) // Blue for CPs
                : new Color(255, 215, 0);  // Gold color for Gold
            // The 22 px currency icon sits left of the price text, which starts 26 px further
            // right.
            UiIcons.Draw(spriteBatch, item.CostType == 3 ? UiIcon.Cps : UiIcon.Gold,
                new Rectangle(textX, rowY + 21, 22, 22));
            ProceduralUI.DrawTextSmooth(spriteBatch, priceFont, priceText, new Vector2(textX + 26, rowY + 24), priceColor);

            // Buy button
            int buyX = listX + listW - BuyButtonWidth - 6;
            // Same placement as the hit test in Update, which uses listEndX, equal to listX +
            // listW here.
            int buyY = rowY + (RowHeight - BuyButtonHeight) / 2;
            
            var buyRect = new Rectangle(buyX, buyY, BuyButtonWidth, BuyButtonHeight);
            ProceduralUI.DrawButton(spriteBatch, pixel, buyRect, _theme.Palette, 
                idx == _hoveredBuyRow ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal);
            
            // Button text
            var buyTextSize = btnFont.MeasureString("Buy");
            var buyTextPos = new Vector2(
                buyX + (BuyButtonWidth - buyTextSize.X) / 2,
                buyY + (BuyButtonHeight - buyTextSize.Y) / 2
            );
            ProceduralUI.DrawTextSmooth(spriteBatch, btnFont, "Buy", buyTextPos, _theme.Palette.InkDark);
        }

        // Empty message if no items
        if (_items.Count == 0)
        {
            string emptyText = "No items for sale";
            var textSize = nameFont.MeasureString(emptyText);
            var textPos = new Vector2(listX + (listW - textSize.X) / 2, listY + ListHeight / 2 - textSize.Y / 2);
            ProceduralUI.DrawTextSmooth(spriteBatch, nameFont, emptyText, textPos, new Color(_theme.Palette.InkDark, 0.4f));
        }
        
        // Scrollbar if needed - parchment style
        if (_items.Count > VisibleRows)
        {
            // The 5 px scrollbar sits right of the Buy buttons, which end 6 px before the list
            // edge.
            int scrollbarX = listX + listW - 5;
            int scrollbarHeight = ListHeight;
            float thumbRatio = (float)VisibleRows / _items.Count;
            int thumbHeight = Math.Max(20, (int)(scrollbarHeight * thumbRatio));
            float scrollRatio = (float)_scrollOffset / Math.Max(1, _items.Count - VisibleRows);
            // With 20 items the thumb is 384 * 0.4 = 153 px; at offset 6 of a maximum of 12 it is
            // placed (384 - 153) * 0.5 = 115 px down the track.
            int thumbY = listY + (int)((scrollbarHeight - thumbHeight) * scrollRatio);
            
            // Track
            spriteBatch.Draw(pixel, new Rectangle(scrollbarX, listY, 5, scrollbarHeight), new Color(0, 0, 0, 80));
            // Thumb - gold
            spriteBatch.Draw(pixel, new Rectangle(scrollbarX, thumbY, 5, thumbHeight), _theme.Palette.Gold);
        }
    }

    /// <summary>
    /// Unknown IDs fall back to "Item " and the numeric ID.
    /// </summary>
    private static string GetItemDisplayName(uint itemId)
    {
        var itemType = ItemTypeLoader.GetItemType(itemId);
        if (itemType != null) return itemType.DisplayName;
        return $"Item {itemId}";
    }

    /// <summary>
    /// Quality comes from the item ID alone via GameItem.GetQuality; any quality not listed uses
    /// the light grey.
    /// </summary>
    private static Color GetQualityColor(uint itemId)
    {
        var quality = GameItem.GetQuality(itemId);
        return quality switch
        {
            ItemQuality.Unique => new Color(255, 200, 50),   // Gold/Yellow
            ItemQuality.Elite => new Color(200, 100, 255),   // Purple
            ItemQuality.Super => new Color(50, 200, 50),     // Green
            ItemQuality.Refined => new Color(100, 180, 255), // Light Blue
            _ => new Color(220, 220, 220)                    // White/Silver for Normal
        };
    }

    private static string FormatPrice(uint price)
    {
        // 1,500,000 shows as "1.5M", 12,345 as "12.3K" and 999 as "999", keeping at most one
        // decimal digit.
        if (price >= 1000000)
        {
            float m = price / 1000000f;
            return $"{m:0.#}M";
        }
        if (price >= 1000)
        {
            float k = price / 1000f;
            return $"{k:0.#}K";
        }
        return price.ToString();
    }

    private static void DrawTextWithGlow(SpriteBatch spriteBatch, SpriteFontBase font, string text, Vector2 pos, Color color)
    {
        // Four copies shifted 1 px left, right, up and down in a translucent light colour form the
        // glow, and the real text is drawn over them.
        var glowColor = new Color(200, 200, 210, 60);
        // Subtle white glow
        font.DrawText(spriteBatch, text, pos + new Vector2(-1, 0), glowColor);
        font.DrawText(spriteBatch, text, pos + new Vector2(1, 0), glowColor);
        font.DrawText(spriteBatch, text, pos + new Vector2(0, -1), glowColor);
        font.DrawText(spriteBatch, text, pos + new Vector2(0, 1), glowColor);
        // Main text
        font.DrawText(spriteBatch, text, pos, color);
    }

    /// <summary>
    /// Draws four strips inside the rectangle, so the corners are painted twice.
    /// </summary>
    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int w, int h, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(x, y, w, thickness), color); // Top
        spriteBatch.Draw(pixel, new Rectangle(x, y + h - thickness, w, thickness), color); // Bottom
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, h), color); // Left
        spriteBatch.Draw(pixel, new Rectangle(x + w - thickness, y, thickness, h), color); // Right
    }
}
