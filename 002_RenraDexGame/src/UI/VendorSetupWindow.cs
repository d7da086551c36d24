/*
 * Keeps an in-memory list of up to twenty items offered at a stall and draws it as a draggable,
 * scrollable panel with one priced row per item and a remove button on each row. Callers fill and
 * empty the list through AddItemToSlot and RemoveItemFromSlot. A click on a row's X only raises
 * OnRemoveItem with the item's UID and leaves the list itself unchanged. Update runs each frame to
 * handle the close button, title-bar drag, wheel scroll and row hover, and it stores the hover and
 * tooltip state that Draw reads later in the same frame. Both sides map a visible row to a slot by
 * counting occupied slots past the scroll offset.
 */
using System;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Rendering;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace RenraDex.Game.UI;

/// <summary>
/// Vendor Setup window for setting up a stall before starting it.
/// List-based design matching Classic UI.
/// - Items dragged from the inventory are listed with their price (CPs or Gold).
/// - The X button on a row removes that item from the stall.
/// </summary>
public class VendorSetupWindow : IUiSurface
{
    // Bounds are (X, Y-16, W, H+16): the title cartouche above the window is included.
    // The drag strip excludes the close button; the inner list uses its own hit-testing.
    bool IUiSurface.UiVisible => IsVisible;
    /// <summary>
    /// The title cartouche is drawn from Y-16 and is 32 high, so the surface bounds start 16 pixels
    /// higher than the window rectangle to cover it.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
    /// <summary>
    /// The strip is the 16-pixel band above the window's top edge, inset 8 pixels on the left; with
    /// width 380 it is 324 pixels wide, and Math.Max keeps the width from going negative.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    private const int WindowWidth = 380;
    /// <summary>
    /// Eight rows of RowHeight + RowPadding (46 + 2 = 48) give 384 pixels, which is why hit-testing
    /// divides by 48.
    /// </summary>
    private static readonly int ListHeight = 384; // 8 rows * 48
    /// <summary>
    /// With ListStartY 48 and ListHeight 384 this gives 480, which leaves 48 pixels under the list
    /// for the two footer text lines.
    /// </summary>
    private static readonly int WindowHeight = ListStartY + ListHeight + 48; // Title + List + stats footer
    private const int TitleBarHeight = 36;
    private const int MaxSlots = 20;
    private const int BorderWidth = 2;

    // List layout
    private const int ListStartY = 48; // Below title bar
    private const int RowHeight = 46;
    private const int RowPadding = 2;
    private const int IconSize = 38;
    private const int VisibleRows = 8;
    private const int ListPadX = 8;
    private const int RemoveButtonSize = 26;
    private const int FooterHeight = 48;
    private readonly Theme _theme;

    private bool _isVisible;
    private Vector2 _position;
    /// <summary>
    /// True from a fresh press inside the title bar until the left button is released; while it is
    /// true the window follows the cursor even outside its bounds.
    /// </summary>
    private bool _isDragging;
    private Vector2 _dragOffset;
    /// <summary>
    /// Holds the last mouse state this window saw, so a press counts only on the frame the button
    /// goes from Released to Pressed and wheel movement is read as a difference.
    /// </summary>
    private MouseState _previousMouseState;
    /// <summary>
    /// Set by Update on any fresh press inside the window, on a close click or on a remove click;
    /// Update never clears it, so the owner must call ResetClickConsumedFlag once per frame.
    /// </summary>
    private bool _clickConsumedThisFrame;
    /// <summary>
    /// Counts how many occupied slots are skipped before the first drawn row, kept between 0 and
    /// ItemCount() - VisibleRows.
    /// </summary>
    private int _scrollOffset;

    /// <summary>
    /// Raised with the clicked row's ItemUID; the slot stays in the list until RemoveItemFromSlot
    /// is called for that UID.
    /// </summary>
    public event Action<uint>? OnRemoveItem;

    private ItemIconLoader? _iconLoader;
    private RenraDex.Game.Rendering.QualityEffectLoader? _qualityEffectLoader;

    // Close button (History-window parity: relocated to the top-right corner — no close X in the title row)
    private bool _closeButtonHovered;
    public bool IsVisible => _isVisible;


    public bool ClickConsumedThisFrame => _clickConsumedThisFrame;

    // Hover state
    private int _hoveredRow = -1;
    /// <summary>
    /// Both hover fields hold slot indices into _slots, not visual row numbers, because
    /// DrawItemList compares them with its slot loop index.
    /// </summary>
    private int _hoveredRemoveRow = -1;

    /// <summary>
    /// Filled from index 0 upward and compacted on removal, so occupied entries stay packed at the
    /// front as long as only the add and remove methods change the array.
    /// </summary>
    private VendorSlot?[] _slots = new VendorSlot?[MaxSlots];

    // Tooltip
    private VendorSlot? _tooltipSlot;
    private Vector2 _tooltipPosition;

    public VendorSetupWindow(Theme theme)
    {
        _theme = theme;
        _position = new Vector2(200, 100);
    }

    /// <summary>
    /// Builds the icon loader from the first source found: the icon config text read through the
    /// content manager, the same file on disk under contentRootPath, or failing both the items
    /// folder; the quality-effect loader is set up afterwards.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
    {
        var textureLoader = new TextureLoader(graphicsDevice);

        // Content-manager-aware texture load, mirroring InventoryWindow/DistributionWindow:
        // premultiply alpha so item icon sprite frames blend cleanly.
        Func<string, Texture2D?> textureLoaderFunc = (path) =>
        {
            // Any exception while loading yields null, so a missing or broken icon makes its row
            // draw a plain square instead of failing the draw.
            try
            {
                if (RenraDex.Game.Content.GameContentManager.IsInitialized)
                {
                    // Strip the absolute prefix (everything up to and including the first "Content")
                    // so the remainder is relative to the content root.
                    var contentRelativePath = path;
                    // For example "C:\Game\Content\items\a.png" becomes "items/a.png", with
                    // backslashes turned into forward slashes for the content manager.
                    if (path.Contains("Content"))
                    {
                        var contentIndex = path.IndexOf("Content", System.StringComparison.OrdinalIgnoreCase);
                        contentRelativePath = path.Substring(contentIndex + "Content".Length).TrimStart('\\', '/');
                    }
                    contentRelativePath = contentRelativePath.Replace('\\', '/');
                    var texture = textureLoader.LoadTextureFromContent(contentRelativePath);
                    if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                }

                // Reached when the content manager is not initialized or returned no texture; the
                // original absolute path is tried directly from disk.
                if (RenraDex.Core.Content.ContentFile.Exists(path))
                {
                    var texture = textureLoader.LoadTexture(path);
                    if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                }
            }
            catch { /* never crash mid-draw */ }
            return null;
        };

        _iconLoader = new ItemIconLoader();

        // A null result means the content manager could not supply the config text, which leads to
        // the on-disk attempt below.
        var aniContent = RenraDex.Game.Content.GameContentManager.ReadText("config/ItemMinIcon.ini");
        if (aniContent != null)
            _iconLoader.InitializeWithAniContent(aniContent, contentRootPath, (path) => textureLoaderFunc(path));
        else
        {
            var aniPath = System.IO.Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
            if (RenraDex.Core.Content.ContentFile.Exists(aniPath))
                _iconLoader.InitializeWithAni(aniPath, contentRootPath, (path) => textureLoaderFunc(path));
            else
            {
                var itemsPath = System.IO.Path.Combine(contentRootPath, "items");
                _iconLoader.Initialize(itemsPath, (path) => textureLoaderFunc(path));
            }
        }

        // The tooltip uses this loader, and Update advances it every frame.
        _qualityEffectLoader = new RenraDex.Game.Rendering.QualityEffectLoader();
        _qualityEffectLoader.Initialize(graphicsDevice, contentRootPath);
    }

    /// <summary>
    /// Only visibility, hover and scroll are reset; the stall's item list survives closing and
    /// reopening.
    /// </summary>
    public void Open()
    {
        _isVisible = true;
        _hoveredRow = -1;
        _hoveredRemoveRow = -1;
        _scrollOffset = 0;
    }

    public void Close()
    {
        _isVisible = false;
    }

    /// <summary>
    /// Reset the stall state (clears all slots).
    /// Call when logging out or changing map.
    /// </summary>
    public void Reset()
    {
        // Unlike Close, this also empties every slot, so the next Open shows an empty list.
        _isVisible = false;
        _scrollOffset = 0;

        // Clear all slots
        Array.Clear(_slots);
    }

    /// <summary>
    /// Add an item from inventory to a vendor slot.
    /// </summary>
    public void AddItemToSlot(uint itemUID, uint itemID, uint price, bool isCPs, GameItem? sourceItem = null)
    {
        // Takes the first null slot; when all twenty are taken the item is dropped without notice,
        // so callers check HasEmptySlot first. Duplicate UIDs are not rejected.
        for (int i = 0; i < MaxSlots; i++)
        {
            if (_slots[i] == null)
            {
                _slots[i] = new VendorSlot
                {
                    ItemUID = itemUID,
                    ItemID = itemID,
                    Price = price,
                    IsCPs = isCPs,
                    SourceItem = sourceItem
                };
                break;
            }
        }
    }

    /// <summary>
    /// Remove item from vendor slots.
    /// </summary>
    public void RemoveItemFromSlot(uint itemUID)
    {
        // Only the first slot with a matching UID is removed; a UID that is not present leaves the
        // list unchanged.
        for (int i = 0; i < MaxSlots; i++)
        {
            if (_slots[i] != null && _slots[i]!.ItemUID == itemUID)
            {
                _slots[i] = null;
                // Shift remaining items down
                for (int j = i; j < MaxSlots - 1; j++)
                {
                    // Each later entry moves up one index so the occupied slots stay contiguous;
                    // for example, removing index 2 of 5 moves entries 3 and 4 to 2 and 3.
                    _slots[j] = _slots[j + 1];
                }
                // The last index has nothing after it to copy from, so it is cleared explicitly to
                // avoid leaving a duplicate of the entry that moved up.
                _slots[MaxSlots - 1] = null;
                break;
            }
        }
    }

    /// <summary>
    /// Check if there's an empty slot.
    /// </summary>
    public bool HasEmptySlot()
    {
        for (int i = 0; i < MaxSlots; i++)
        {
            if (_slots[i] == null) return true;
        }
        return false;
    }

    /// <summary>
    /// Get count of items in stall.
    /// </summary>
    private int ItemCount()
    {
        // Counts non-null entries instead of trusting packing, so gaps in the array would not
        // throw off the count.
        int count = 0;
        for (int i = 0; i < MaxSlots; i++)
        {
            if (_slots[i] != null) count++;
        }
        return count;
    }

    /// <summary>
    /// On an 800x600 screen the position is clamped to X 0..420 and Y 0..120; Math.Max is applied
    /// last, so a screen smaller than the window pins it at 0.
    /// </summary>
    public void ConstrainToScreen(int screenWidth, int screenHeight)
    {
        // Bound position directly to screen size - use WindowWidth/WindowHeight
        var clampedX = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
        var clampedY = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
        _position = new Vector2(clampedX, clampedY);
    }

    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;
        // Covers the window rectangle only, not the cartouche band above it.
        return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
               mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
    }

    public void ResetClickConsumedFlag()
    {
        _clickConsumedThisFrame = false;
    }

    /// <summary>
    /// With a width of 380 the 18-pixel button sits at X + 356, Y + 6, inside the 36-pixel title
    /// bar, so the close check must run before the drag check.
    /// </summary>
    private Rectangle GetCloseButtonRect()
    {
        // Top-right corner (History-window parity)
        const int size = 18;
        int x = (int)_position.X + WindowWidth - size - 6;
        int y = (int)_position.Y + 6;
        return new Rectangle(x, y, size, size);
    }

    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
    {
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Runs before the visibility check so quality effects keep animating while the window is
        // hidden.
        _qualityEffectLoader?.Update(deltaTime);

        if (!_isVisible) return;

        int mouseX = mouseState.X;
        int mouseY = mouseState.Y;

        // A fresh press means the button is down now and was up in the previous state this window
        // stored.
        var leftPressed = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
        if (leftPressed && IsMouseOver(mouseX, mouseY))
        {
            _clickConsumedThisFrame = true;
        }

        // Update close button hover
        var closeBtnRect = GetCloseButtonRect();
        _closeButtonHovered = closeBtnRect.Contains(mouseX, mouseY);

        // Close by the top-right X. Only a close click returns early; other clicks
        // must keep reaching the title-bar drag and list hit-testing below.
        if (leftPressed && _closeButtonHovered)
        {
            // The stored mouse state is updated before the early return so the next frame does not
            // see this same press as a new one.
            Close();
            _clickConsumedThisFrame = true;
            _previousMouseState = mouseState;
            return;
        }

        // Title-bar dragging
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // A drag starts only on a fresh press in the top 36 pixels of the window; holding the
            // button and sliding into the bar does not start one.
            if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released &&
                mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                mouseY >= _position.Y && mouseY < _position.Y + TitleBarHeight)
            {
                _isDragging = true;
                // Stores the grab point relative to the window corner so the window keeps that
                // point under the cursor instead of jumping its corner to it.
                _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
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

        // Handle scrolling
        int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
        // A forward wheel step (positive delta) scrolls up by one row and a backward step scrolls
        // down by one, whatever the size of the delta.
        if (scrollDelta != 0 && IsMouseOver(mouseX, mouseY))
        {
            // With 12 items the offset can reach 4; with 8 or fewer it is held at 0.
            int maxScroll = Math.Max(0, ItemCount() - VisibleRows);
            _scrollOffset = Math.Clamp(_scrollOffset - (scrollDelta > 0 ? 1 : -1), 0, maxScroll);
        }

        // Update row hover state
        _hoveredRow = -1;
        _hoveredRemoveRow = -1;
        _tooltipSlot = null;

        int listX = (int)_position.X + ListPadX;
        int listY = (int)_position.Y + ListStartY;
        int listEndX = (int)_position.X + WindowWidth - ListPadX;

        if (mouseX >= listX && mouseX < listEndX &&
            mouseY >= listY && mouseY < listY + ListHeight)
        {
            // The padding gap under a row maps to that row; for example, a cursor 100 pixels below
            // the list top gives row 2, and with _scrollOffset 3 that is the sixth occupied slot.
            int visualRow = (mouseY - listY) / (RowHeight + RowPadding);
            if (visualRow >= 0 && visualRow < VisibleRows)
            {
                int itemIdx = visualRow + _scrollOffset;
                // Returns -1 when the row is past the last item, so hovering the empty part of the
                // list highlights nothing.
                int slotIndex = GetSlotIndexByVisualRow(itemIdx);

                if (slotIndex >= 0)
                {
                    _hoveredRow = slotIndex;
                    _tooltipSlot = _slots[slotIndex];
                    // The tooltip is placed 15 pixels right of and below the cursor.
                    _tooltipPosition = new Vector2(mouseX + 15, mouseY + 15);

                    // Check if mouse is over remove button
                    int rowY = listY + (visualRow * (RowHeight + RowPadding));
                    // Spans rowY+10 to rowY+36 inside the 46-pixel row, measured from the list's
                    // right edge.
                    int removeBtnX = listEndX - RemoveButtonSize - 4;
                    int removeBtnY = rowY + 10;

                    if (mouseX >= removeBtnX && mouseX < removeBtnX + RemoveButtonSize &&
                        mouseY >= removeBtnY && mouseY < removeBtnY + RemoveButtonSize)
                    {
                        _hoveredRemoveRow = slotIndex;
                    }
                }
            }
        }

        // Check for remove button click
        if (leftPressed && _hoveredRemoveRow >= 0)
        {
            // Checked again against null because the slot index came from this frame's hover pass
            // and the array could hold a null there.
            var slot = _slots[_hoveredRemoveRow];
            if (slot != null)
            {
                OnRemoveItem?.Invoke(slot.ItemUID);
                _clickConsumedThisFrame = true;
            }
        }

        // Saved at the end so the next frame's press and wheel comparisons use this frame's state.
        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Draws nothing when hidden. The fontSystem parameter is used only for the item tooltip; all
    /// other text uses the Cinzel font system from Game1.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible) return;

        var cf = Game1.Instance.CinzelFontSystem;
        var titleFont = cf.GetFont(20f);
        var labelFont = cf.GetFont(17f);
        var statFont = cf.GetFont(13f);
        var itemFont = cf.GetFont(14f);

        int x = (int)_position.X;
        int y = (int)_position.Y;

        // Main window background
        var windowRect = new Rectangle(x, y, WindowWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, windowRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

        // Cartouche title (History parity)
        var titleCartouche = new Rectangle(windowRect.X + (windowRect.Width - 180) / 2, windowRect.Y - 16, 180, 32);
        // Centered horizontally: with width 380 the 180-wide cartouche starts at X + 100 and
        // straddles the window's top edge.
        ProceduralUI.DrawCartouche(spriteBatch, pixel, titleCartouche, _theme.Palette, "SETUP STALL", cf, null, null);

        // Close button at top-right corner (History parity)
        var closeBtnRect = GetCloseButtonRect();
        var closeState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawButton(spriteBatch, pixel, closeBtnRect, _theme.Palette, closeState);
        var xFont = cf.GetFont(13f);
        var xSize = xFont.MeasureString("X");
        ProceduralUI.DrawTextSmooth(spriteBatch, xFont, "X",
            new Vector2(closeBtnRect.X + (closeBtnRect.Width - xSize.X) / 2f,
                        closeBtnRect.Y + (closeBtnRect.Height - xSize.Y) / 2f - 1),
            _theme.Palette.InkDark);

        // List items
        DrawItemList(spriteBatch, pixel, titleFont, labelFont, itemFont, x, y);

        // Bottom info
        int footerY = y + ListStartY + ListHeight + 6;
        // Footer text starts 6 pixels under the list (Y + 438), and the hint line sits 18 pixels
        // lower.
        int itemCount = ItemCount();
        var infoText = $"Items: {itemCount}/{MaxSlots}";
        ProceduralUI.DrawTextSmooth(spriteBatch, statFont, infoText,
            new Vector2(x + 8, footerY), _theme.Palette.InkDark);

        statFont.DrawText(spriteBatch, "Drag items from inventory to add.",
            new Vector2(x + 8, footerY + 18), new Color(_theme.Palette.InkDark, 0.6f));

        // Tooltip for hovered item
        if (_tooltipSlot?.SourceItem != null)
        {
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            string priceDisplay = _tooltipSlot.IsCPs ? "CPs" : "Gold";
            // Drawn last so it lies over the list and footer, and only when the slot carries a
            // source item; the slot's own price and currency replace those of the item.
            ItemTooltipRenderer.DrawTooltip(
                spriteBatch, pixel, fontSystem,
                _tooltipSlot.SourceItem,
                _tooltipPosition,
                viewport.Width, viewport.Height,
                _iconLoader,
                _qualityEffectLoader,
                overridePrice: _tooltipSlot.Price,
                priceCurrencyName: priceDisplay
            );
        }
    }

    /// <summary>
    /// The 20, 17 and 14-point fonts arrive as nameFont, priceFont and btnFont, in that order.
    /// </summary>
    private void DrawItemList(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase nameFont, 
        SpriteFontBase priceFont, SpriteFontBase btnFont, int x, int y)
    {
        int listX = x + ListPadX;
        int listY = y + ListStartY;
        int listW = WindowWidth - (ListPadX * 2);

        // List background
        spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight),
            _theme.Palette.ParchmentDark);

        int visualIndex = 0;
        int slotsDrawn = 0;

        // Walks slots in array order, skips the first _scrollOffset occupied ones, and stops after
        // VisibleRows rows, so at most eight rows are drawn.
        for (int i = 0; i < MaxSlots && visualIndex < VisibleRows; i++)
        {
            if (_slots[i] == null) continue;

            if (slotsDrawn < _scrollOffset)
            {
                slotsDrawn++;
                continue;
            }

            var slot = _slots[i]!;
            // Rows are 48 pixels apart; the 2-pixel gold line at rowY + 46 fills the padding
            // between rows.
            int rowY = listY + (visualIndex * (RowHeight + RowPadding));

            // Row background (highlighted when hovered)
            var bgColor = i == _hoveredRow
                ? new Color(50, 65, 85, 220)
                : new Color(25, 35, 50, 180);
            spriteBatch.Draw(pixel, new Rectangle(listX, rowY, listW, RowHeight), bgColor);

            // Gold hairline under the row
            spriteBatch.Draw(pixel, new Rectangle(listX, rowY + RowHeight, listW, 2),
                new Color(_theme.Palette.Gold, 0.25f));

            // Item icon or colored rect
            int iconX = listX + 4;
            int iconY = rowY + 4;

            // When the loader is missing or has no icon for this ItemID, a plain square takes the
            // icon's place.
            var iconTex = _iconLoader?.GetIcon(slot.ItemID) as Texture2D;
            if (iconTex != null)
            {
                spriteBatch.Draw(iconTex, new Rectangle(iconX, iconY, IconSize, IconSize), Color.White);
            }
            else
            {
                spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, IconSize, IconSize),
                    _theme.Palette.ParchmentDark);
            }

            // Item name with glow
            int textX = iconX + IconSize + 8;
            string itemName = GetItemDisplayName(slot.ItemID);
            var nameColor = GetQualityColor(slot.ItemID);
            var namePos = new Vector2(textX, rowY + 2);
            // Name color follows the item's quality, which is looked up from the ItemID.
            DrawTextWithGlow(spriteBatch, nameFont, itemName, namePos, nameColor);

            // Price with CP/Gold icon
            string priceSuffix = slot.IsCPs ? "CPs" : "Gold";
            string priceStr = $"{FormatPrice(slot.Price)} {priceSuffix}";
            var priceColor = slot.IsCPs
                ? new Color(100, 180, 255)
                : new Color(255, 215, 0);

            // Currency icon
            var currIcon = slot.IsCPs ? UiIcon.Cps : UiIcon.Gold;
            // The 22-pixel currency icon sits at the left of the price line, and the price text
            // starts 26 pixels to its right.
            UiIcons.Draw(spriteBatch, currIcon, new Rectangle(textX, rowY + 21, 22, 22));

            var priceX = textX + RemoveButtonSize; // Approx price text offset
            ProceduralUI.DrawTextSmooth(spriteBatch, priceFont, priceStr, new Vector2(priceX, rowY + 24), priceColor);

            // Remove button (X)
            int removeBtnX = listX + listW - RemoveButtonSize - 6;
            int removeBtnY = rowY + 10;
            var removeRect = new Rectangle(removeBtnX, removeBtnY, RemoveButtonSize, RemoveButtonSize);
            
            // Compares against the slot index, so the X highlights only on the row whose slot
            // Update found under the cursor.
            var removeState = i == _hoveredRemoveRow ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, removeRect, _theme.Palette, removeState);
            
            var xSize = btnFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, btnFont, "X",
                new Vector2(removeBtnX + (26 - xSize.X) / 2f, removeBtnY + (26 - xSize.Y) / 2f),
                _theme.Palette.InkDark);

            visualIndex++;
            slotsDrawn++;
        }

        // Empty state
        if (ItemCount() == 0)
        {
            var emptyText = "Drag items here to sell";
            var emptySize = nameFont.MeasureString(emptyText);
            ProceduralUI.DrawTextSmooth(spriteBatch, nameFont, emptyText,
                new Vector2(listX + (listW - emptySize.X) / 2f, listY + (ListHeight / 2) - emptySize.Y / 2f),
                new Color(_theme.Palette.InkDark, 0.4f));
        }

        // Scrollbar
        int totalItems = ItemCount();
        // Only drawn when the items do not fit; for example, 12 items give a thumb 384 * 8/12 =
        // 256 pixels tall, and offset 2 of max 4 places it 64 pixels down.
        if (totalItems > VisibleRows)
        {
            int scrollbarX = listX + listW - 5;
            int scrollbarHeight = ListHeight;
            float scrollPercent = (float)VisibleRows / totalItems;
            // The thumb is never shorter than 20 pixels, the value of MaxSlots.
            int scrollbarThumbHeight = Math.Max(MaxSlots, (int)(scrollbarHeight * scrollPercent));
            float scrollPos = (float)_scrollOffset / Math.Max(1, totalItems - VisibleRows);
            int scrollbarThumbY = listY + (int)((scrollbarHeight - scrollbarThumbHeight) * scrollPos);

            spriteBatch.Draw(pixel, new Rectangle(scrollbarX, listY, 5, scrollbarHeight), new Color(0, 0, 0, 80));
            spriteBatch.Draw(pixel, new Rectangle(scrollbarX, scrollbarThumbY, 5, scrollbarThumbHeight), _theme.Palette.Gold);
        }
    }

    /// <summary>
    /// Get the slot index for a visual row (accounting for empty slots).
    /// </summary>
    private int GetSlotIndexByVisualRow(int visualIndex)
    {
        // Maps the n-th occupied slot (counting from 0) to its array index, skipping nulls, so it
        // works even if the array has gaps.
        int count = 0;
        for (int i = 0; i < MaxSlots; i++)
        {
            if (_slots[i] != null)
            {
                if (count == visualIndex)
                    return i;
                count++;
            }
        }
        return -1;
    }

    /// <summary>
    /// Falls back to "Item" followed by the numeric ID when the item type is unknown.
    /// </summary>
    private static string GetItemDisplayName(uint itemId)
    {
        var type = ItemTypeLoader.GetItemType(itemId);
        if (type != null) return type.DisplayName;
        return $"Item {itemId}";
    }

    /// <summary>
    /// Any quality other than the four listed, including normal items, gets light grey.
    /// </summary>
    private static Color GetQualityColor(uint itemId)
    {
        var quality = GameItem.GetQuality(itemId);
        return quality switch
        {
            ItemQuality.Super => new Color(255, 200, 50),
            ItemQuality.Elite => new Color(200, 100, 255),
            ItemQuality.Refined => new Color(50, 200, 50),
            ItemQuality.Unique => new Color(100, 180, 255),
            _ => new Color(220, 220, 220)
        };
    }

    /// <summary>
    /// Shows at most one decimal: 1500 gives "1.5K", 2000000 gives "2M", and 999 is shown as is;
    /// 999999 is below the million cut and becomes "1000K".
    /// </summary>
    private static string FormatPrice(uint price)
    {
        if (price >= 1000000) return $"{price / 1000000.0f:0.#}M";
        if (price >= 1000) return $"{price / 1000.0f:0.#}K";
        return price.ToString();
    }

    private static void DrawTextWithGlow(SpriteBatch spriteBatch, SpriteFontBase font,
        string text, Vector2 pos, Color color)
    {
        // The text is drawn four times, offset by one pixel left, right, up and down, in a faint
        // light grey, and then once at the real position so the main color lies on top.
        Color glowColor = new Color(200, 200, 210, 60);

        // Soft glow
        font.DrawText(spriteBatch, text, pos + new Vector2(-1, 0), glowColor);
        font.DrawText(spriteBatch, text, pos + new Vector2(1, 0), glowColor);
        font.DrawText(spriteBatch, text, pos + new Vector2(0, -1), glowColor);
        font.DrawText(spriteBatch, text, pos + new Vector2(0, 1), glowColor);

        // Main text
        font.DrawText(spriteBatch, text, pos, color);
    }

    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel,
        int x, int y, int w, int h, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(x, y, w, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y + h - thickness, w, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, h), color);
        spriteBatch.Draw(pixel, new Rectangle(x + w - thickness, y, thickness, h), color);
    }

    /// <summary>
    /// Holds one stall entry in _slots.
    /// </summary>
    private class VendorSlot
    {
        /// <summary>
        /// Identifies the inventory instance; removal and OnRemoveItem use this value.
        /// </summary>
        public uint ItemUID { get; set; }
        /// <summary>
        /// Identifies the item type; icon, display name and quality color are all looked up from
        /// it.
        /// </summary>
        public uint ItemID { get; set; }
        public uint Price { get; set; }
        public bool IsCPs { get; set; }
        /// <summary>
        /// Optional; when null the row still draws but no tooltip is shown for it.
        /// </summary>
        public GameItem? SourceItem { get; set; }
    }
}
