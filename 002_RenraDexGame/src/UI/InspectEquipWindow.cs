/*
 * Shows another player's equipped items as a fixed three-column paper-doll grid, with tooltips and
 * right-click on filled slots. OpenFor resets and shows the window, then AddItem fills slots from
 * item packets, but only while the window is visible. Update handles Escape, the close button,
 * title-bar dragging, hover detection and the right-click event. Draw paints the panel, slots,
 * icons, quality effects and badges, plus a tooltip for the slot Update last marked as hovered.
 * The grid geometry is computed separately in Update and Draw, so the two must be changed
 * together.
 */
using System;
using System.Collections.Generic;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// Window that displays another player's equipped gear.
/// </summary>
public class InspectEquipWindow : IUiSurface
{
    private const int WindowWidth = 280;
    private const int WindowHeight = 420;
    /// <summary>Screen-to-UI scale of the HUD windows: they draw at 1:1, so screen points divide by 1.</summary>
    public const int UI_SCALE = 1;
    /// <summary>
    /// A 56-pixel slot on a 64-pixel cell pitch leaves an 8-pixel gap, equal to SlotPadding. That
    /// is why the grid width subtracts SlotPadding once.
    /// </summary>
    private const int SlotSize = 56;
    private const int SlotPadding = 8;
    private const int TitleBarHeight = 28;
    private bool _isVisible;
    private uint _targetUid;
    private string _targetName = string.Empty;
    /// <summary>
    /// Kept between frames so that left and right clicks act only on the frame the button goes from
    /// released to pressed.
    /// </summary>
    private Microsoft.Xna.Framework.Input.MouseState _previousMouseState;
    
    private Vector2 _position;
    private ItemIconLoader? _iconLoader;
    private QualityEffectLoader? _qualityEffectLoader;
    private int _lastMouseX;
    private int _lastMouseY;
    /// <summary>
    /// Set only by Update, and only for an occupied slot under the mouse. Draw reads it to pick the
    /// tooltip item.
    /// </summary>
    private EquipmentSlot? _hoveredSlot;
    private bool _isDragging;
    private Vector2 _dragOffset;

    /// <summary>
    /// Keyed by slot, so a second packet for the same slot replaces the first item.
    /// </summary>
    private readonly Dictionary<EquipmentSlot, GameItem> _items = new();

    /// <summary>
    /// Columns run 0–2 and rows 0–4. The lowest row ends 44 + 4×64 + 56 = 356 pixels below the
    /// window top, inside the 420-pixel height.
    /// </summary>
    private static readonly (EquipmentSlot slot, int col, int row)[] PaperDollLayout =
    {
        (EquipmentSlot.RightHand, 1, 0),
        (EquipmentSlot.Necklace,  1, 1),
        (EquipmentSlot.Head,      1, 2),
        (EquipmentSlot.Boots,     1, 3),
        (EquipmentSlot.LeftHand,  0, 2),
        (EquipmentSlot.Armor,     2, 2),
        (EquipmentSlot.Ring,      2, 3),
        (EquipmentSlot.Garment,   1, 4),
    };

    public bool IsVisible => _isVisible;
    public uint TargetUid => _targetUid;

    /// <summary>Fires when an occupied slot in this window is right-clicked,
    /// passing the item in that slot.</summary>
    public event Action<GameItem>? OnSlotRightClicked;

    public Rectangle Bounds => new Rectangle(
        (int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);

    /// <summary>
    /// Reports false while hidden, even if the point lies inside the stale Bounds.
    /// </summary>
    public bool IsMouseOver(int x, int y) => _isVisible && Bounds.Contains(x, y);

    public void SetIconLoader(ItemIconLoader iconLoader) => _iconLoader = iconLoader;

    public void SetPosition(Vector2 position) => _position = position;

    /// <summary>
    /// Until this is called, quality effects are neither animated in Update nor drawn in Draw.
    /// </summary>
    public void InitializeQualityEffects(GraphicsDevice gd, string contentPath)
    {
        _qualityEffectLoader = new QualityEffectLoader();
        _qualityEffectLoader.Initialize(gd, contentPath);
    }

    /// <summary>
    /// Clearing the items here keeps the previous target's gear from showing while the new target's
    /// item packets arrive through AddItem.
    /// </summary>
    public void OpenFor(uint targetUid, string targetName)
    {
        _targetUid = targetUid;
        _targetName = targetName ?? string.Empty;
        _items.Clear();
        _isVisible = true;
    }

    public void Close()
    {
        _isVisible = false;
        _items.Clear();
        _targetUid = 0;
        _targetName = string.Empty;
        _isDragging = false;
    }

    /// <summary>
    /// Packets arriving while the window is closed are dropped. A position outside PaperDollLayout
    /// is still stored and counts toward the empty-window check, but it is never drawn.
    /// </summary>
    public void AddItem(MsgItem item)
    {
        if (!_isVisible)
            return;
        var slot = (EquipmentSlot)item.Position;
        _items[slot] = GameItem.FromPacket(item);
    }

    public void Update(float deltaTime, MouseState mouseState, KeyboardState keyState, KeyboardState prevKeyState)
    {
        // Effect animation advances before the visibility check, so it keeps running while the
        // window is hidden.
        _qualityEffectLoader?.Update(deltaTime);
        if (!_isVisible)
            return;

        // Closes on the frame Escape is first pressed, compared against the previous keyboard
        // state.
        if (keyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape) && prevKeyState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.Escape))
        {
            Close();
            _previousMouseState = mouseState;
            _isDragging = false;
            return;
        }

        // Matches the close button that Draw places 24 pixels in from the right edge.
        var closeRect = new Rectangle((int)_position.X + WindowWidth - 24, (int)_position.Y + 4, 20, 20);

        // While dragging, hover and right-click are skipped. Letting go of the left button ends
        // the drag.
        if (_isDragging)
        {
            if (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
            {
                _position = new Vector2(
                    mouseState.X - _dragOffset.X,
                    mouseState.Y - _dragOffset.Y);
            }
            else
            {
                _isDragging = false;
            }
            _previousMouseState = mouseState;
            return;
        }

        // Only a fresh left press can close the window or start a drag. A held button does
        // neither.
        if (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && _previousMouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
        {
            if (closeRect.Contains(mouseState.X, mouseState.Y))
            {
                Close();
                _previousMouseState = mouseState;
                return;
            }

            var titleRect = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, TitleBarHeight);
            if (titleRect.Contains(mouseState.X, mouseState.Y))
            {
                _isDragging = true;
                // The grab point is kept relative to the window. For a window at (100,50) clicked
                // at (130,60) the offset is (30,10), so moving the mouse to (200,100) puts the
                // window at (170,90).
                _dragOffset = new Vector2(mouseState.X - _position.X, mouseState.Y - _position.Y);
                _previousMouseState = mouseState;
                return;
            }
        }

        // Stored for Draw, which anchors the tooltip at these coordinates.
        _lastMouseX = mouseState.X;
        _lastMouseY = mouseState.Y;

        // Compute hovered slot for tooltip
        _hoveredSlot = null;
        const int gridCols = 3;
        const int gridCellW = 64;
        const int gridCellH = 64;
        // 3×64−8 = 184 pixels wide, so gridX sits (280−184)/2 = 48 pixels in from the window's
        // left edge.
        int gridW = gridCols * gridCellW - SlotPadding;
        int gridX = (int)_position.X + (WindowWidth - gridW) / 2;
        int gridY = (int)_position.Y + TitleBarHeight + 16;

        foreach (var (slot, col, row) in PaperDollLayout)
        {
            int x = gridX + col * gridCellW;
            int y = gridY + row * gridCellH;
            var cellRect = new Rectangle(x, y, SlotSize, SlotSize);
            // Requiring an item means empty cells produce neither a tooltip nor a right-click
            // event.
            if (cellRect.Contains(mouseState.X, mouseState.Y) && _items.ContainsKey(slot))
            {
                _hoveredSlot = slot;
                break;
            }
        }

        // Fires once per fresh right press, and only over an occupied slot.
        if (mouseState.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed &&
            _previousMouseState.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
        {
            if (_hoveredSlot.HasValue && _items.TryGetValue(_hoveredSlot.Value, out var hoveredItem))
            {
                OnSlotRightClicked?.Invoke(hoveredItem);
            }
        }
        _previousMouseState = mouseState;
    }

    /// <summary>
    /// <paramref name="tooltipFontSystem"/> feeds <see cref="ItemTooltipRenderer"/>.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel,
        FontStashSharp.SpriteFontBase titleFont, FontStashSharp.SpriteFontBase smallFont, FontStashSharp.FontSystem tooltipFontSystem,
        int screenWidth, int screenHeight)
    {
        if (!_isVisible)
            return;

        var windowRect = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);
        
        // A new default palette is built on every frame Draw runs.
        var palette = new ThemePalette();
        
        ProceduralUI.DrawPanel(spriteBatch, pixel, windowRect, palette);

        string title = string.IsNullOrEmpty(_targetName) ? "Equipment" : $"Equipment — {_targetName}";
        ProceduralUI.DrawCartouche(spriteBatch, pixel,
            new Rectangle(windowRect.X + 8, windowRect.Y + 2, windowRect.Width - 40, 26),
            palette, title, titleFont, icon: UiIcon.Character);

        var closeRect = new Rectangle(windowRect.Right - 24, windowRect.Y + 4, 20, 20);
        ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, palette, ProceduralUI.ButtonState.Normal);
        titleFont.DrawText(spriteBatch, "X", new Vector2(closeRect.X + 5, closeRect.Y + 1), Microsoft.Xna.Framework.Color.White);

        const int gridCols = 3;
        // Must stay identical to the grid math in Update, or hover hit-tests drift away from the
        // drawn cells.
        int gridW = gridCols * 64 - SlotPadding;
        int gridX = windowRect.X + (WindowWidth - gridW) / 2;
        int gridY = windowRect.Y + TitleBarHeight + 16;

        foreach (var (slot, col, row) in PaperDollLayout)
        {
            int x = gridX + col * 64;
            int y = gridY + row * 64;
            var cellRect = new Rectangle(x, y, SlotSize, SlotSize);
            
            // Dark cell fill, then four 1-pixel lines for the top, bottom, left and right borders.
            spriteBatch.Draw(pixel, cellRect, new Microsoft.Xna.Framework.Color(30, 28, 35, 220));
            spriteBatch.Draw(pixel, new Rectangle(x, y, SlotSize, 1), new Microsoft.Xna.Framework.Color(120, 110, 90));
            spriteBatch.Draw(pixel, new Rectangle(x, y + SlotSize - 1, SlotSize, 1), new Microsoft.Xna.Framework.Color(120, 110, 90));
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, SlotSize), new Microsoft.Xna.Framework.Color(120, 110, 90));
            spriteBatch.Draw(pixel, new Rectangle(x + SlotSize - 1, y, 1, SlotSize), new Microsoft.Xna.Framework.Color(120, 110, 90));

            if (_items.TryGetValue(slot, out var item))
            {
                // Without an icon loader, an occupied slot shows no effect, icon or plus badge,
                // only the empty cell frame.
                if (_iconLoader != null)
                {
                    if (_qualityEffectLoader != null)
                    {
                        var typeData = ItemTypeLoader.GetItemType(item.ItemID);
                        if (typeData != null && typeData.HasQualityEffect)
                        {
                            var quality = item.GetEffectQuality();
                            // Effects appear only at Quality6 or above and when the loader has
                            // that effect. They are drawn before the icon so the icon covers them,
                            // inset 1 pixel to spare the border.
                            if (quality >= ItemQuality.Quality6 && _qualityEffectLoader.HasEffect(quality))
                            {
                                _qualityEffectLoader.DrawEffect(spriteBatch, quality, new Rectangle(x + 1, y + 1, SlotSize - 2, SlotSize - 2));
                            }
                        }
                    }

                    var icon = _iconLoader.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
                    if (icon != null)
                    {
                        // (56−48)/2 gives the 4-pixel margin that centres the icon in the slot.
                        int iconSize = 48;
                        spriteBatch.Draw(icon, new Rectangle(x + 4, y + 4, iconSize, iconSize), Microsoft.Xna.Framework.Color.White);
                    }

                    ItemPlusBadgeRenderer.Draw(spriteBatch, cellRect, item.Plus);
                }
            }
        }

        // Shown until the first item packet for the current target arrives.
        if (_items.Count == 0)
        {
            string hint = "Waiting for equipment…";
            var hintSize = smallFont.MeasureString(hint);
            smallFont.DrawText(spriteBatch, hint,
                new Vector2(windowRect.X + (WindowWidth - hintSize.X) / 2,
                            windowRect.Bottom - 30),
                new Microsoft.Xna.Framework.Color(180, 180, 180));
        }

        if (_hoveredSlot.HasValue && _items.TryGetValue(_hoveredSlot.Value, out var hoveredItem))
        {
            // Offset 16 pixels right of and below the mouse position that Update last recorded.
            // The screen size goes to the renderer along with it.
            var tooltipPos = new Vector2(_lastMouseX + 16, _lastMouseY + 16);
            ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, tooltipFontSystem, hoveredItem, tooltipPos, screenWidth, screenHeight, _iconLoader, _qualityEffectLoader);
        }
    }

    bool IUiSurface.UiVisible => IsVisible;
    /// <summary>
    /// The surface area reaches 16 pixels above the window. The drag strip is that top band,
    /// starting 8 pixels in and 280−56 = 224 pixels wide.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
    Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y,
        Math.Max(0, ((IUiSurface)this).UiBounds.Width - SlotSize), 16);
    /// <summary>
    /// Shifts the window by the given delta, the same field that title-bar dragging sets.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
}
