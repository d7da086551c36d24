/*
 * Shows a right-click menu for one civilian Player and turns its choices into network packets.
 * Show builds the item list from the civilian's owner and flags, then places the menu on screen.
 * Update, run each frame, tracks the hovered item, runs an item's action on a new left press, and
 * closes the menu on outside clicks or Escape. Draw renders the same items using the same
 * geometry. Items are built only in Show, so checkbox states and enabled flags show the civilian
 * as it was when the menu opened.
 */
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

public class CivilianContextMenu
{
    private const int MenuWidth = 180;
    private const int ItemHeight = 32;
    private const int Padding = 8;
    private const int BorderWidth = 2;
    private const int CheckboxSize = 16;
    private const int CheckboxMargin = 8;

    private bool _isVisible = false;
    private Player? _civilian = null;
    private uint _localPlayerUID = 0;
    private NetworkManager _networkManager;
    
    private int _menuX = 0;
    private int _menuY = 0;
    private MouseState _previousMouseState;
    private KeyboardState _previousKeyState;
    private bool _consumedClick = false;
    private bool _wasVisibleThisFrame = false;
    private int _hoveredIndex = -1;

    private List<MenuItem> _menuItems = new();

    public bool IsVisible => _isVisible;
    public Player? Civilian => _civilian;
    public bool ConsumedClick => _consumedClick;

    public CivilianContextMenu(NetworkManager networkManager)
    {
        _networkManager = networkManager;
    }

    public void Show(Player civilian, uint localPlayerUID, int mouseX, int mouseY, int screenWidth, int screenHeight)
    {
        _civilian = civilian;
        _localPlayerUID = localPlayerUID;
        _isVisible = true;
        _hoveredIndex = -1;

        BuildMenuItems();

        // There are always six items (one hire/dismiss entry, a separator and four toggles), so
        // the height is 6*32 + 8*2 = 208.
        int fullMenuHeight = _menuItems.Count * ItemHeight + Padding * 2;
        _menuX = mouseX;
        _menuY = mouseY;

        // Right and bottom clamps run before left and top, so on a screen too small for the menu
        // the 10px top-left margin wins. Example: mouseX 900 on a 1000-wide screen gives 900+180 >
        // 990, so _menuX becomes 1000-180-10 = 810.
        if (_menuX + MenuWidth > screenWidth - 10) _menuX = screenWidth - MenuWidth - 10;
        if (_menuY + fullMenuHeight > screenHeight - 10) _menuY = screenHeight - fullMenuHeight - 10;
        if (_menuX < 10) _menuX = 10;
        if (_menuY < 10) _menuY = 10;
    }

    public void Hide()
    {
        _isVisible = false;
        _civilian = null;
        _menuItems.Clear();
    }

    private void BuildMenuItems()
    {
        _menuItems.Clear();
        if (_civilian == null) return;

        // A master UID of 0 means nobody owns the civilian; the first branch tests that before
        // ownership, so an unowned civilian offers Hire.
        bool isOwned = (_civilian.CivilianMasterUID == _localPlayerUID);

        if (_civilian.CivilianMasterUID == 0)
        {
            _menuItems.Add(new MenuItem
            {
                Text = "Hire",
                IsToggle = false,
                IsEnabled = true,
                OnClick = () => SendAction(CivilianAction.Hire)
            });
        }
        else if (isOwned)
        {
            _menuItems.Add(new MenuItem
            {
                Text = "Dismiss",
                IsToggle = false,
                IsEnabled = true,
                OnClick = () => SendAction(CivilianAction.Dismiss)
            });
        }
        else
        {
            _menuItems.Add(new MenuItem
            {
                Text = "Hire (Unavailable)",
                IsToggle = false,
                IsEnabled = false,
                OnClick = null
            });
        }

        // A separator is marked only by its "---" text; Update skips it for hover and Draw renders
        // it as a thin line.
        _menuItems.Add(new MenuItem { Text = "---", IsEnabled = false });

        _menuItems.Add(new MenuItem
        {
            Text = "Follow",
            IsToggle = true,
            IsChecked = _civilian.CivilianIsFollowing,
            IsEnabled = isOwned,
            OnClick = () => SendAction(CivilianAction.ToggleFollow)
        });

        // Hunting, looting and butchering can only be toggled while the local player owns the
        // civilian and it was following when the menu opened.
        _menuItems.Add(new MenuItem
        {
            Text = "Hunt Monsters",
            IsToggle = true,
            IsChecked = _civilian.CivilianIsHunting,
            IsEnabled = isOwned && _civilian.CivilianIsFollowing,
            OnClick = () => SendAction(CivilianAction.ToggleHunt)
        });

        _menuItems.Add(new MenuItem
        {
            Text = "Collect Items",
            IsToggle = true,
            IsChecked = _civilian.CivilianIsLooting,
            IsEnabled = isOwned && _civilian.CivilianIsFollowing,
            OnClick = () => SendAction(CivilianAction.ToggleLoot)
        });

        _menuItems.Add(new MenuItem
        {
            Text = "Butcher Corpses",
            IsToggle = true,
            IsChecked = _civilian.CivilianIsButchering,
            IsEnabled = isOwned && _civilian.CivilianIsFollowing,
            OnClick = () => SendAction(CivilianAction.ToggleButcher)
        });
    }

    /// <summary>
    /// Runs from an item's OnClick inside Update, after the hover loop has finished, so Hide
    /// clearing _menuItems here does not disturb that loop.
    /// </summary>
    private void SendAction(CivilianAction action)
    {
        if (_civilian == null) return;

        // Each packet carries only the civilian's UID; any action value not listed falls back to a
        // query packet.
        byte[] packet = action switch
        {
            CivilianAction.Hire => MsgCivilianAction.CreateHire(_civilian.UID),
            CivilianAction.Dismiss => MsgCivilianAction.CreateDismiss(_civilian.UID),
            CivilianAction.ToggleFollow => MsgCivilianAction.CreateToggleFollow(_civilian.UID),
            CivilianAction.ToggleHunt => MsgCivilianAction.CreateToggleHunt(_civilian.UID),
            CivilianAction.ToggleLoot => MsgCivilianAction.CreateToggleLoot(_civilian.UID),
            CivilianAction.ToggleButcher => MsgCivilianAction.CreateToggleButcher(_civilian.UID),
            _ => MsgCivilianAction.CreateQuery(_civilian.UID),
        };
        _networkManager.SendRaw(packet);
        Hide();
    }

    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
    {
        // ConsumedClick is reset every frame, so callers must read it after this Update and before
        // the next one.
        _consumedClick = false;
        _wasVisibleThisFrame = _isVisible;

        // Previous input states are still recorded while hidden, so a button already held when
        // Show is called is not seen as a new press.
        if (!_isVisible)
        {
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
            return;
        }

        var mousePos = new Point(mouseState.X, mouseState.Y);

        // Only enabled, non-separator items can be hovered; the first rectangle that contains the
        // mouse wins.
        _hoveredIndex = -1;
        for (int i = 0; i < _menuItems.Count; i++)
        {
            var item = _menuItems[i];
            if (item.Text == "---") continue;
            if (!item.IsEnabled) continue;

            var itemRect = GetItemRect(i);
            if (itemRect.Contains(mousePos))
            {
                _hoveredIndex = i;
                break;
            }
        }

        // Acts on the frame the left button goes down. A press anywhere while the menu is open is
        // consumed, but a press on a separator or disabled item inside the menu leaves the menu
        // open.
        if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
        {
            _consumedClick = true;

            if (_hoveredIndex >= 0 && _hoveredIndex < _menuItems.Count)
            {
                var item = _menuItems[_hoveredIndex];
                if (item.IsEnabled && item.OnClick != null)
                {
                    item.OnClick();
                }
            }
            else
            {
                var menuRect = GetMenuRect();
                if (!menuRect.Contains(mousePos))
                {
                    Hide();
                }
            }
        }

        // A right-click inside the menu is ignored. One outside closes the menu and is consumed,
        // so it does not reach the world behind.
        if (mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released)
        {
            var menuRect = GetMenuRect();
            if (!menuRect.Contains(mousePos))
            {
                _consumedClick = true;
                Hide();
            }
        }

        // Escape closes the menu without setting ConsumedClick.
        if (keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
        {
            Hide();
        }

        // Saved last so the next frame can detect fresh presses by comparing against this frame.
        _previousMouseState = mouseState;
        _previousKeyState = keyState;
    }

    private Rectangle GetMenuRect()
    {
        int fullMenuHeight = _menuItems.Count * ItemHeight + Padding * 2;
        return new Rectangle(_menuX, _menuY, MenuWidth, fullMenuHeight);
    }

    /// <summary>
    /// Items are inset by Padding and stacked at ItemHeight intervals. Example: index 2 starts at
    /// _menuY + 8 + 64 and is 164 pixels wide.
    /// </summary>
    private Rectangle GetItemRect(int index)
    {
        return new Rectangle(_menuX + Padding, _menuY + Padding + index * ItemHeight, MenuWidth - Padding * 2, ItemHeight);
    }

    /// <summary>
    /// Lets callers check whether the cursor is over the open menu; it always returns false while
    /// the menu is hidden.
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;
        var menuRect = GetMenuRect();
        return menuRect.Contains(mouseX, mouseY);
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        // The hover highlight uses _hoveredIndex from the last Update, so Draw should follow
        // Update in the frame.
        if (!_isVisible || pixel == null) return;

        var font = fontSystem.GetFont(14);
        var menuRect = GetMenuRect();

        Color bgColor = new Color(25, 25, 35, 240);
        spriteBatch.Draw(pixel, menuRect, bgColor);

        Color borderColor = new Color(80, 80, 120);
        DrawBorder(spriteBatch, pixel, menuRect.X, menuRect.Y, menuRect.Width, menuRect.Height, borderColor, BorderWidth);

        for (int i = 0; i < _menuItems.Count; i++)
        {
            var item = _menuItems[i];
            var itemRect = GetItemRect(i);

            if (item.Text == "---")
            {
                int sepY = itemRect.Y + itemRect.Height / 2;
                spriteBatch.Draw(pixel, new Rectangle(_menuX + Padding, sepY, MenuWidth - Padding * 2, 1), new Color(60, 60, 80));
                continue;
            }

            if (i == _hoveredIndex && item.IsEnabled)
            {
                spriteBatch.Draw(pixel, itemRect, new Color(50, 50, 70));
            }

            Color textColor;
            if (!item.IsEnabled)
                textColor = new Color(100, 100, 100);
            else if (i == _hoveredIndex)
                textColor = new Color(255, 220, 100);
            else
                textColor = Color.White;

            int textX = itemRect.X + Padding;
            // Centres the text vertically in the 32px row using the measured height of that item's
            // text.
            int textY = itemRect.Y + (itemRect.Height - (int)font.MeasureString(item.Text).Y) / 2;

            if (item.IsToggle)
            {
                int checkboxX = itemRect.X + CheckboxMargin;
                // The 16px box is centred vertically. The checked fill is inset 3px on each side,
                // giving a 10x10 square, and the label shifts right to clear the box.
                int checkboxY = itemRect.Y + (itemRect.Height - CheckboxSize) / 2;

                Color checkboxBorderColor = item.IsEnabled ? new Color(100, 100, 120) : new Color(60, 60, 70);
                DrawBorder(spriteBatch, pixel, checkboxX, checkboxY, CheckboxSize, CheckboxSize, checkboxBorderColor, 1);

                if (item.IsChecked)
                {
                    Color fillColor = item.IsEnabled ? new Color(100, 255, 100) : new Color(60, 120, 60);
                    spriteBatch.Draw(pixel, new Rectangle(checkboxX + 3, checkboxY + 3, CheckboxSize - 6, CheckboxSize - 6), fillColor);
                }

                textX = checkboxX + CheckboxSize + CheckboxMargin;
            }

            font.DrawText(spriteBatch, item.Text, new Vector2(textX, textY), textColor);
        }
    }

    /// <summary>
    /// Draws four strips just inside the given rectangle, which overlap at the corners; thickness 2
    /// is used for the menu frame and 1 for checkboxes.
    /// </summary>
    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
        spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
    }

    /// <summary>
    /// A null OnClick marks an entry that cannot act; Update runs OnClick only when it is set and
    /// the item is enabled.
    /// </summary>
    private class MenuItem
    {
        public string Text { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public bool IsToggle { get; set; }
        public bool IsChecked { get; set; }
        public Action? OnClick { get; set; }
    }
}
