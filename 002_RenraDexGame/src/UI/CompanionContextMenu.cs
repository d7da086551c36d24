using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Network.Connection;

namespace RenraDex.Game.UI;

/// <summary>
/// Right-click context menu specifically for civilian/companion players.
/// Provides toggles for follow, hunt, loot, butcher corpses.
/// </summary>
public class CompanionContextMenu
{
    // Menu styling constants
    private const int MenuWidth = 200;
    /// <summary>
    /// Row height used both for hit-testing and drawing; the separator also takes a full row, so
    /// the menu height is always Count * ItemHeight + 2 * Padding.
    /// </summary>
    private const int ItemHeight = 32;
    private const int Padding = 8;
    private const int BorderWidth = 2;
    private const int CheckboxSize = 16;
    private const int CheckboxMargin = 8;

    // State
    private bool _isVisible;
    private Player? _companion;
    private uint _localPlayerUID;
    private NetworkManager _networkManager;

    // Menu bounds and interaction
    private int _menuX;
    private int _menuY;
    private int _hoveredIndex = -1;
    private MouseState _previousMouseState;
    private KeyboardState _previousKeyState;
    /// <summary>
    /// Set when this menu handled a mouse press this frame so callers can skip their own click
    /// handling; reset at the start of every Update.
    /// </summary>
    private bool _consumedClick;
    private bool _wasVisibleThisFrame;

    // Menu items
    private List<MenuItem> _menuItems = new();

    public CompanionContextMenu(NetworkManager networkManager)
    {
        _networkManager = networkManager;
    }

    /// <summary>
    /// Gets whether the context menu is currently visible.
    /// </summary>
    public bool IsVisible => _isVisible;

    /// <summary>
    /// Gets the companion this menu is displayed for.
    /// </summary>
    public Player? Companion => _companion;

    /// <summary>
    /// Gets whether the context menu consumed the most recent mouse click.
    /// </summary>
    public bool ConsumedClick => _consumedClick;

    /// <summary>
    /// Callback invoked when the user wants to open a chat dialog with this companion.
    /// </summary>
    public Action<uint, uint>? OnChatRequested { get; set; }

    /// <summary>
    /// Callback invoked when the user wants to see this companion's /status view.
    /// </summary>
    public Action<Player>? OnStatusRequested { get; set; }

    /// <summary>
    /// Callback invoked when the user wants to open the AI Companion dialog.
    /// Signature: (companionUID, mesh, companionName) -> returns true if AI dialog was opened.
    /// </summary>
    public Func<uint, uint, string, bool>? OnAIChatRequested { get; set; }

    /// <summary>
    /// Shows the context menu for a companion at the specified mouse position.
    /// </summary>
    public void Show(Player companion, uint localPlayerUID, int mouseX, int mouseY, int screenWidth, int screenHeight)
    {
        // The companion reference is captured here and cleared by Hide, so menu item callbacks
        // must read it before calling Hide.
        _companion = companion;
        _localPlayerUID = localPlayerUID;
        _isVisible = true;
        _hoveredIndex = -1;

        // Build menu items based on companion state
        BuildMenuItems();

        // Calculate menu position, ensuring it stays on screen
        int menuHeight = _menuItems.Count * ItemHeight + Padding * 2;

        // Clamping runs right/bottom first and then left/top, so on a screen smaller than the menu
        // the top-left edge wins and the menu may overflow right or bottom.
        _menuX = mouseX;
        _menuY = mouseY;

        // Adjust X if menu would go off right edge
        if (_menuX + MenuWidth > screenWidth - 10)
        {
            // Keeps a 10 pixel margin: with a 1280 wide screen and a click at x=1200, the menu
            // starts at 1280 - 200 - 10 = 1070.
            _menuX = screenWidth - MenuWidth - 10;
        }

        // Adjust Y if menu would go off bottom edge
        if (_menuY + menuHeight > screenHeight - 10)
        {
            // Example: three items give 3*32+16 = 112 high; on a 720 high screen a click at y=700
            // moves the menu to 720-112-10 = 598.
            _menuY = screenHeight - menuHeight - 10;
        }

        // Ensure menu doesn't go off top or left
        if (_menuX < 10) _menuX = 10;
        if (_menuY < 10) _menuY = 10;
    }

    /// <summary>
    /// Hides the context menu.
    /// </summary>
    public void Hide()
    {
        _isVisible = false;
        _companion = null;
        _menuItems.Clear();
    }

    /// <summary>
    /// Builds the list of menu items based on current companion state.
    /// </summary>
    private void BuildMenuItems()
    {
        _menuItems.Clear();
        // With no companion the list stays empty, giving a menu of only the padding height.
        if (_companion == null) return;

        // Status (only for our own companions)
        if (_localPlayerUID != 0 && _companion.CivilianMasterUID == _localPlayerUID)
        {
            _menuItems.Add(new MenuItem
            {
                Text = "Companion Status",
                IsEnabled = true,
                OnClick = () =>
                {
                    // Captured first because Hide sets the field to null before the callback runs.
                    var companion = _companion;
                    Hide();
                    if (companion != null)
                        OnStatusRequested?.Invoke(companion);
                }
            });
        }

        // Chat option
        _menuItems.Add(new MenuItem
        {
            Text = "Chat",
            IsToggle = false,
            IsEnabled = true,
            CustomColor = new Color(255, 215, 100), // Yellow like NPC Talk
            OnClick = () => SendAction(default, openDialog: true)
        });

        // Separator
        _menuItems.Add(new MenuItem { Text = "---", IsEnabled = false });

        // Follow toggle
        _menuItems.Add(new MenuItem
        {
            Text = "Follow",
            IsToggle = true,
            IsChecked = _companion.CivilianIsFollowing,
            IsEnabled = true,
            OnClick = () => SendAction(CivilianAction.Follow)
        });

        // Hunt toggle
        _menuItems.Add(new MenuItem
        {
            Text = "Hunt Monsters",
            IsToggle = true,
            IsChecked = _companion.CivilianIsHunting,
            IsEnabled = true,
            OnClick = () => SendAction(CivilianAction.Hunt)
        });

        // Loot toggle
        _menuItems.Add(new MenuItem
        {
            Text = "Collect Items",
            IsToggle = true,
            IsChecked = _companion.CivilianIsLooting,
            IsEnabled = true,
            OnClick = () => SendAction(CivilianAction.Loot)
        });

        // Butcher toggle
        _menuItems.Add(new MenuItem
        {
            Text = "Butcher Corpses",
            IsToggle = true,
            IsChecked = _companion.CivilianIsButchering,
            IsEnabled = true,
            OnClick = () => SendAction(CivilianAction.Butcher)
        });
    }

    /// <summary>
    /// Sends a civilian action packet to the server.
    /// </summary>
    private void SendAction(CivilianAction action, bool openDialog = false)
    {
        if (_companion == null) return;

        if (openDialog)
        {
            // Prefer the AI Companion dialog for AI companions
            if (OnAIChatRequested != null && _companion != null)
            {
                // The handler decides whether it takes over; returning false falls through to the
                // standard dialog and the chat packet.
                bool handled = OnAIChatRequested(_companion.UID, _companion.Mesh, _companion.Name);
                if (handled)
                {
                    Hide();
                    return; // AI dialog opened, skip regular dialog
                }
            }
            // Fallback to standard dialog
            OnChatRequested?.Invoke(_companion.UID, _companion.Mesh);
            // The standard path both notifies the caller and tells the server a chat began.
            var pkt = MsgCivilianAction.CreateCompanionChat(_companion.UID);
            _networkManager.SendRaw(pkt);
        }
        else
        {
            // The menu only requests a toggle; the new state comes from the server and the
            // checkbox shows it next time the menu is built.
            byte[] packet = action switch
            {
                CivilianAction.Follow => MsgCivilianAction.CreateToggleFollow(_companion.UID),
                CivilianAction.Hunt => MsgCivilianAction.CreateToggleHunt(_companion.UID),
                CivilianAction.Loot => MsgCivilianAction.CreateToggleLoot(_companion.UID),
                CivilianAction.Butcher => MsgCivilianAction.CreateToggleButcher(_companion.UID),
                _ => MsgCivilianAction.CreateQuery(_companion.UID)
            };

            _networkManager.SendRaw(packet);
        }

        // Every menu action closes the menu after sending, so a single click sends one request.
        Hide();
    }

    /// <summary>
    /// Updates the context menu (hover detection, click handling).
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
    {
        _consumedClick = false;
        // Records visibility at frame start.
        _wasVisibleThisFrame = _isVisible;

        if (!_isVisible)
        {
            // Previous states are tracked even while hidden, so a button already held when the
            // menu opens is not seen as a new press.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
            return;
        }

        // Update hover state
        Point mousePos = new Point(mouseState.X, mouseState.Y);
        _hoveredIndex = -1;

        for (int i = 0; i < _menuItems.Count; i++)
        {
            var item = _menuItems[i];
            if (item.Text == "---") continue; // Skip separators

            Rectangle itemRect = GetItemRect(i);
            if (itemRect.Contains(mousePos) && item.IsEnabled)
            {
                _hoveredIndex = i;
                break;
            }
        }

        // Handle click
        if (mouseState.LeftButton == ButtonState.Pressed &&
            _previousMouseState.LeftButton == ButtonState.Released)
        {
            // Any fresh left press while visible is consumed, including one on padding or a
            // separator, so it never reaches the world underneath.
            _consumedClick = true;

            if (_hoveredIndex >= 0 && _hoveredIndex < _menuItems.Count)
            {
                var item = _menuItems[_hoveredIndex];
                if (item.IsEnabled && item.OnClick != null)
                {
                    // OnClick may call Hide and clear the items; nothing reads the item list after
                    // this within the click branch.
                    item.OnClick();
                }
            }
            else
            {
                // Clicked outside menu, close it
                Rectangle menuRect = GetMenuRect();
                // A press inside the menu but not over an item (padding or separator) leaves the
                // menu open.
                if (!menuRect.Contains(mousePos))
                {
                    Hide();
                }
            }
        }

        // Close on right-click anywhere when menu is open
        if (mouseState.RightButton == ButtonState.Pressed &&
            _previousMouseState.RightButton == ButtonState.Released)
        {
            Rectangle menuRect = GetMenuRect();
            // A right-click inside the menu is left unconsumed and does not close it.
            if (!menuRect.Contains(mousePos))
            {
                _consumedClick = true;
                Hide();
            }
        }

        // Close on Escape
        if (keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
        {
            Hide();
        }

        // Stored last so edge detection in the next frame compares against this frame's input.
        _previousMouseState = mouseState;
        _previousKeyState = keyState;
    }

    /// <summary>
    /// Gets the bounding rectangle of the entire menu.
    /// </summary>
    private Rectangle GetMenuRect()
    {
        int menuHeight = _menuItems.Count * ItemHeight + Padding * 2;
        return new Rectangle(_menuX, _menuY, MenuWidth, menuHeight);
    }

    /// <summary>
    /// Gets the bounding rectangle for a specific menu item.
    /// </summary>
    private Rectangle GetItemRect(int index)
    {
        return new Rectangle(
            _menuX + Padding,
            _menuY + Padding + (index * ItemHeight),
            MenuWidth - Padding * 2,
            ItemHeight
        );
    }

    /// <summary>
    /// Returns true if the specified position is over the menu.
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;
        return GetMenuRect().Contains(mouseX, mouseY);
    }

    /// <summary>
    /// Draws the context menu.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible || pixel == null) return;

        var font = fontSystem.GetFont(14);
        Rectangle menuRect = GetMenuRect();

        // Draw background
        Color bgColor = new Color(30, 25, 35, 240);
        spriteBatch.Draw(pixel, menuRect, bgColor);

        // Draw border
        Color borderColor = new Color(140, 110, 60); // Gold/brown border
        DrawBorder(spriteBatch, pixel, menuRect.X, menuRect.Y, menuRect.Width, menuRect.Height, borderColor, BorderWidth);

        // Draw items
        for (int i = 0; i < _menuItems.Count; i++)
        {
            var item = _menuItems[i];
            Rectangle itemRect = GetItemRect(i);

            // Handle separator
            if (item.Text == "---")
            {
                // Separator line sits at the vertical centre of its row.
                int lineY = itemRect.Y + itemRect.Height / 2;
                spriteBatch.Draw(pixel, new Rectangle(_menuX + Padding, lineY, MenuWidth - Padding * 2, 1), new Color(100, 80, 40));
                continue;
            }

            // Draw hover highlight
            if (i == _hoveredIndex && item.IsEnabled)
            {
                spriteBatch.Draw(pixel, itemRect, new Color(50, 45, 60));
            }

            // Text color
            Color textColor;
            if (!item.IsEnabled)
                textColor = new Color(100, 100, 100); // Gray for disabled
            else if (i == _hoveredIndex)
                textColor = new Color(255, 220, 100); // Yellow for hover
            else if (item.CustomColor.HasValue)
                textColor = item.CustomColor.Value;   // Custom color (e.g. Chat yellow)
            else
                textColor = Color.White;

            // Draw item text
            Vector2 textSize = font.MeasureString(item.Text);
            int textX = itemRect.X + CheckboxMargin;
            // Text is centred vertically in the row using the measured glyph height.
            int textY = itemRect.Y + (itemRect.Height - (int)textSize.Y) / 2;

            // Draw checkbox for toggle items
            if (item.IsToggle)
            {
                int checkboxX = itemRect.X + CheckboxMargin;
                int checkboxY = itemRect.Y + (itemRect.Height - CheckboxSize) / 2;

                // Draw checkbox border
                Color checkboxBorder = item.IsEnabled ? new Color(100, 100, 120) : new Color(60, 60, 70);
                DrawBorder(spriteBatch, pixel, checkboxX, checkboxY, CheckboxSize, CheckboxSize, checkboxBorder, 1);

                // Draw checkmark if enabled
                if (item.IsChecked)
                {
                    Color checkColor = item.IsEnabled ? new Color(100, 255, 100) : new Color(60, 120, 60);
                    spriteBatch.Draw(pixel, new Rectangle(checkboxX + 3, checkboxY + 3, CheckboxSize - 6, CheckboxSize - 6), checkColor);
                }

                // Toggle text shifts right past the checkbox: 8 + 16 + 8 = 32 pixels from the
                // item's left edge.
                textX = checkboxX + CheckboxSize + CheckboxMargin;
            }

            // Draw the text
            font.DrawText(spriteBatch, item.Text, new Vector2(textX, textY), textColor);
        }
    }

    /// <summary>
    /// Draws a border around a rectangle.
    /// </summary>
    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
    {
        // Top
        spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
        // Bottom
        spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
        // Left
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
        // Right
        spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
    }

    /// <summary>
    /// Represents a single menu item.
    /// </summary>
    private class MenuItem
    {
        public string Text { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public bool IsToggle { get; set; } = false;
        public bool IsChecked { get; set; } = false;
        public Action? OnClick { get; set; }
        public Color? CustomColor { get; set; } = null;
    }
}
