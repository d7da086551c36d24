using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;

namespace RenraDex.Game.UI;

/// <summary>
/// The item lock box, opened from the inventory's lock button. An inventory item dropped on its
/// slot is selected; Lock and Unlock send the lock request for it, and the server's lock
/// acknowledgement (through <see cref="OnItemLockStateChanged"/>) refreshes the shown state.
/// </summary>
public sealed class LockWindow : IUiSurface
{
    private const int WindowWidth = 300;
    private const int WindowHeight = 230;
    private const int SlotSize = 56;

    private readonly NetworkManager _network;
    private readonly Func<uint, GameItem?> _getItem;
    private readonly Theme _theme;
    private ItemIconLoader? _iconLoader;
    private Vector2 _position = new(420, 180);
    private uint _selectedUid;
    private string _status = "Drop an item on the slot.";
    private MouseState _previousMouse;
    private bool _dragging;
    private Point _dragOffset;

    /// <summary>Makes the window; getItem finds an inventory item by its UID.</summary>
    public LockWindow(NetworkManager network, Func<uint, GameItem?> getItem, Theme theme)
    {
        _network = network;
        _getItem = getItem;
        _theme = theme;
    }

    /// <summary>Whether the window is open.</summary>
    public bool IsVisible { get; private set; }

    private Rectangle Bounds => new((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);
    private Rectangle SlotRect => new(Bounds.Center.X - SlotSize / 2, Bounds.Y + 56, SlotSize, SlotSize);
    private Rectangle LockRect => new(Bounds.X + 24, Bounds.Bottom - 48, 116, 30);
    private Rectangle UnlockRect => new(Bounds.Right - 140, Bounds.Bottom - 48, 116, 30);
    private Rectangle CloseRect => new(Bounds.Right - 28, Bounds.Y + 8, 20, 20);

    /// <summary>Sets the icon loader the slot draws with.</summary>
    public void SetIconLoader(ItemIconLoader iconLoader) => _iconLoader = iconLoader;

    /// <summary>Opens the window with no item selected.</summary>
    public void Show()
    {
        IsVisible = true;
        _selectedUid = 0;
        _status = "Drop an item on the slot.";
    }

    /// <summary>Closes the window and forgets the selection.</summary>
    public void Close()
    {
        IsVisible = false;
        _selectedUid = 0;
        _dragging = false;
    }

    /// <summary>Opens a closed window, closes an open one.</summary>
    public void Toggle()
    {
        if (IsVisible) Close(); else Show();
    }

    /// <summary>Whether the point is over the open window.</summary>
    public bool IsMouseOver(int x, int y) => IsVisible && Bounds.Contains(x, y);

    /// <summary>
    /// Selects an item dropped anywhere on the open window; returns false (the drop goes on to
    /// other windows) when the window is closed or the point is outside it.
    /// </summary>
    public bool TryDropItem(GameItem item, int x, int y)
    {
        if (!IsMouseOver(x, y) || item == null) return false;
        _selectedUid = item.UID;
        _status = Describe(item);
        return true;
    }

    /// <summary>Refreshes the status line when the acknowledged item is the selected one.</summary>
    public void OnItemLockStateChanged(GameItem item)
    {
        if (item != null && item.UID == _selectedUid)
            _status = Describe(item);
    }

    /// <summary>The state line of an item: unlocked, locked, or unlocking with its date.</summary>
    internal static string Describe(GameItem item) => item.Locked switch
    {
        0 => "Unlocked.",
        1 => "Locked.",
        _ => item.UnlockTimestamp > 0 ? $"Unlocking; free on {item.UnlockTimestamp}." : "Unlocking.",
    };

    /// <summary>Handles dragging, the buttons and the close box.</summary>
    public void Update(GameTime gameTime, MouseState mouse)
    {
        bool pressed = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
        bool held = mouse.LeftButton == ButtonState.Pressed;
        _previousMouse = mouse;
        if (!IsVisible) return;

        if (_dragging)
        {
            if (held) _position = (mouse.Position - _dragOffset).ToVector2();
            else _dragging = false;
            return;
        }
        if (!pressed) return;

        if (CloseRect.Contains(mouse.Position)) { Close(); return; }
        if (LockRect.Contains(mouse.Position)) { Request(MsgItemLock.TypeLock.RequestLock); return; }
        if (UnlockRect.Contains(mouse.Position)) { Request(MsgItemLock.TypeLock.RequestUnlock); return; }
        if (new Rectangle(Bounds.X, Bounds.Y, WindowWidth, 36).Contains(mouse.Position))
        {
            _dragging = true;
            _dragOffset = mouse.Position - Bounds.Location;
        }
    }

    private void Request(MsgItemLock.TypeLock type)
    {
        var item = _selectedUid != 0 ? _getItem(_selectedUid) : null;
        if (item == null) { _status = "Drop an item on the slot first."; return; }
        if (type == MsgItemLock.TypeLock.RequestLock && item.Locked == 1) { _status = "Already locked."; return; }
        if (type == MsgItemLock.TypeLock.RequestUnlock && item.Locked == 0) { _status = "Not locked."; return; }
        _network.SendRaw(MsgItemLock.Build(item.UID, type));
        _status = type == MsgItemLock.TypeLock.RequestLock ? "Lock requested..." : "Unlock requested...";
        LogFile.Write($"[LockWindow] {type} sent for UID={item.UID}");
        SoundManager.Instance.PlayButtonClick();
    }

    /// <summary>Draws the panel, the slot with the selected item, its state and the buttons.</summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!IsVisible) return;
        var palette = _theme.Palette;
        ProceduralUI.DrawPanel(spriteBatch, pixel, Bounds, palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);
        ProceduralUI.DrawCartouche(spriteBatch, pixel, new Rectangle(Bounds.X + 10, Bounds.Y + 8, WindowWidth - 44, 30),
            palette, "ITEM LOCK", fontSystem, icon: UiIcon.Lock);
        ProceduralUI.DrawButton(spriteBatch, pixel, CloseRect, palette, ProceduralUI.ButtonState.Normal);
        var font = fontSystem.GetFont(14);
        font.DrawText(spriteBatch, "x", new Vector2(CloseRect.X + 6, CloseRect.Y + 1), palette.InkDark);

        ProceduralUI.DrawSlot(spriteBatch, pixel, SlotRect, palette, _theme.NoiseTexture);
        var item = _selectedUid != 0 ? _getItem(_selectedUid) : null;
        if (item != null && _iconLoader?.GetIcon(item.ItemID, (int)item.Color) is Texture2D icon)
            spriteBatch.Draw(icon, new Rectangle(SlotRect.X + 4, SlotRect.Y + 4, SlotSize - 8, SlotSize - 8), Color.White);
        if (item != null && item.Locked != 0)
            UiIcons.Draw(spriteBatch, item.Locked == 1 ? UiIcon.LockClosed : UiIcon.LockOpen,
                new Rectangle(SlotRect.Right - 16, SlotRect.Bottom - 16, 14, 14));

        var size = font.MeasureString(_status);
        font.DrawText(spriteBatch, _status, new Vector2(Bounds.Center.X - size.X / 2, SlotRect.Bottom + 12), palette.Gold);

        ProceduralUI.DrawIconButton(spriteBatch, pixel, LockRect, palette, Hover(LockRect), UiIcon.Lock, "Lock", fontSystem, 14);
        ProceduralUI.DrawIconButton(spriteBatch, pixel, UnlockRect, palette, Hover(UnlockRect), UiIcon.Unlock, "Unlock", fontSystem, 14);
    }

    private ProceduralUI.ButtonState Hover(Rectangle rect) =>
        rect.Contains(_previousMouse.Position) ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;

    bool IUiSurface.UiVisible => IsVisible;
    Rectangle IUiSurface.UiBounds => Bounds;
    Rectangle IUiSurface.UiDragBounds => new(Bounds.X, Bounds.Y, WindowWidth - 32, 36);
    void IUiSurface.UiMove(Point delta) => _position += delta.ToVector2();
}
