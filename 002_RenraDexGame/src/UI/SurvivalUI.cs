/*
 * Places a Survival button near the bottom-right corner above the HUD and, when toggled, a panel
 * of four actions to its left whose bottom edge lines up with the button. Initialize supplies the
 * inventory and the water and tree checks. Availability is re-evaluated from them both when
 * options are drawn and when they are clicked, and clicking an available option raises the
 * matching event and closes the panel. Update is expected each frame with the current mouse state:
 * it toggles the panel through the click gesture, closes it on an outside press, sets
 * ClickConsumed for callers and tracks hover. UpdatePosition and UiMove both fold in a drag
 * offset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using System;
using RenraDex.Core.Models.Items;

namespace RenraDex.Game.UI
{
    public class SurvivalUI : IUiSurface
    {
        private const int ButtonWidth = 100;
        private const int ButtonHeight = 85;
        private const int ButtonMargin = 10;
        private ItemIconLoader _iconLoader;

        public void SetIconLoader(ItemIconLoader loader)
        {
            _iconLoader = loader;
        }

        /// <summary>
        /// Panel geometry. The full height is 28 + 4 × (36 + 4) - 4 + 20 = 204 px.
        /// </summary>
        private const int PanelWidth = 200;
        private const int PanelPadding = 10;
        private const int OptionHeight = 36;
        private const int OptionSpacing = 4;
        private const int HeaderHeight = 28;

        private bool _isPanelOpen;
        private UiClickGesture _buttonGesture;
        /// <summary>
        /// True only for the frame in which this UI took the press. Update resets it first, so
        /// callers must read it after Update in the same frame.
        /// </summary>
        private bool _clickConsumed;
        private Vector2 _buttonPosition;
        private Vector2 _panelPosition;
        /// <summary>
        /// Index of the option under the mouse, or -1 for none.
        /// </summary>
        private int _hoveredOption = -1;
        private MouseState _previousMouseState;

        private Inventory _inventory;
        private Func<bool> _checkWaterNearby;
        private Func<bool> _checkTreesNearby;
        private Func<int, int> _getPlayerPosition;

        /// <summary>
        /// Indexed by option number 0 to 3, the same numbers HandleOptionClick, DrawOption and
        /// DrawOptionIcon switch on; a new option needs an entry in each.
        /// </summary>
        private readonly string[] _optionNames = new string[] { "Make a Fire", "Collect Water", "Look for Wood", "Hunter Sight" };
        /// <summary>
        /// The empty text for option 3 is never shown, because DrawOption always treats that option
        /// as available.
        /// </summary>
        private readonly string[] _optionRequirements = new string[] { "Needs Wood", "Needs Water Source", "Needs Trees Nearby", "" };

        public event Action OnMakeFire;
        public event Action OnCollectWater;
        public event Action OnLookForWood;
        public event Action OnLocateMonster;

        public bool IsPanelOpen => _isPanelOpen;
        public bool ClickConsumed => _clickConsumed;

        public Rectangle ButtonBounds => new Rectangle((int)_buttonPosition.X, (int)_buttonPosition.Y, ButtonWidth, ButtonHeight);
        public Rectangle PanelBounds 
        {
            get 
            {
                // The spacing after the last option is removed, and 20 px is added for 10 px above
                // the first option and 10 px below the last.
                int totalHeight = HeaderHeight + (_optionNames.Length * (OptionHeight + OptionSpacing)) - OptionSpacing + 20;
                return new Rectangle((int)_panelPosition.X, (int)_panelPosition.Y, PanelWidth, totalHeight);
            }
        }

        public SurvivalUI()
        {
            // Placeholder positions that are used until UpdatePosition runs.
            _buttonPosition = new Vector2(100, 100);
            _panelPosition = new Vector2(100, 100);
        }

        /// <summary>
        /// Any argument may be null; HasWood and the nearby checks then return false.
        /// </summary>
        public void Initialize(Inventory inventory, Func<bool> checkWaterNearby, Func<bool> checkTreesNearby)
        {
            _inventory = inventory;
            _checkWaterNearby = checkWaterNearby;
            _checkTreesNearby = checkTreesNearby;
        }

        public void LoadContent(GraphicsDevice graphicsDevice, string contentRootPath)
        {
        }

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            // The button counts even while the panel is closed.
            if (ButtonBounds.Contains(mouseX, mouseY)) return true;
            if (_isPanelOpen && PanelBounds.Contains(mouseX, mouseY)) return true;
            return false;
        }

        public void UpdatePosition(int screenWidth, int screenHeight, int hudHeight)
        {
            // Example: a 1920×1080 screen with a 120 px HUD gives x = 1920 - 100 - 10 = 1810 and y
            // = 1080 - 120 - 85 - 10 = 865, plus the drag offset.
            _buttonPosition = new Vector2(screenWidth - ButtonWidth - ButtonMargin + _uiOffset.X, screenHeight - hudHeight - ButtonHeight - ButtonMargin + _uiOffset.Y);
            
            int totalHeight = HeaderHeight + (_optionNames.Length * (OptionHeight + OptionSpacing)) - OptionSpacing + 20;
            // The panel sits 10 px left of the button. Continuing the example, x = 1810 - 200 - 10
            // = 1600 and y = 865 + 85 - 204 = 746, so both bottoms line up at 950.
            _panelPosition = new Vector2(
                _buttonPosition.X - PanelWidth - ButtonMargin,
                _buttonPosition.Y + ButtonHeight - totalHeight
            );
        }

        public void Update(GameTime gameTime, MouseState mouseState)
        {
            int mouseX = mouseState.X;
            int mouseY = mouseState.Y;

            _clickConsumed = false;

            // The panel toggles only when the gesture reports a click on the button; the press
            // branch below merely marks a press there as consumed.
            if (_buttonGesture.Update(mouseState, ButtonBounds))
            {
                _isPanelOpen = !_isPanelOpen;
                _hoveredOption = -1;
                _clickConsumed = true;
            }

            // On a new press: a press on the button is consumed, a press in the open panel selects
            // an option, and a press elsewhere closes the panel and is consumed so it does not
            // also reach the world.
            if (mouseState.LeftButton == ButtonState.Pressed && 
                _previousMouseState.LeftButton == ButtonState.Released)
            {

                if (ButtonBounds.Contains(mouseX, mouseY))
                {
                    _clickConsumed = true;
                }
                else if (_isPanelOpen && PanelBounds.Contains(mouseX, mouseY))
                {
                    HandleOptionClick(mouseX, mouseY);
                    _clickConsumed = true;
                }
                else if (_isPanelOpen)
                {
                    _isPanelOpen = false;
                    _hoveredOption = -1;
                    _clickConsumed = true;
                }
            }

            if (_isPanelOpen)
            {
                // Hover is recomputed after click handling, so a click that closes the panel
                // clears it in the same frame.
                _hoveredOption = GetOptionAtPosition(mouseX, mouseY);
            }
            else
            {
                _hoveredOption = -1;
            }

            _previousMouseState = mouseState;
        }

        private int GetOptionAtPosition(int mouseX, int mouseY)
        {
            if (!PanelBounds.Contains(mouseX, mouseY)) return -1;

            // Options begin 10 px below the header; DrawPanel must use the same origin and step.
            int contentY = (int)_panelPosition.Y + HeaderHeight + 10;
            int relY = mouseY - contentY;

            if (relY < 0) return -1;

            // Example: relY = 45 gives index 1 and remainder 5, so option 1. relY = 38 gives
            // remainder 38, which is at least 36, so it falls in the gap and returns -1.
            int optionIndex = relY / (OptionHeight + OptionSpacing);
            int inOption = (relY % (OptionHeight + OptionSpacing));

            if (inOption >= OptionHeight) return -1;
            // The bottom padding gives an index of 4 or more, which is rejected.
            if (optionIndex >= 0 && optionIndex < _optionNames.Length) return optionIndex;
            return -1;
        }

        private void HandleOptionClick(int mouseX, int mouseY)
        {
            int option = GetOptionAtPosition(mouseX, mouseY);
            if (option < 0) return;

            // An unavailable option does nothing and leaves the panel open. The conditions mirror
            // DrawOption, so greyed-out entries cannot fire.
            switch (option)
            {
                case 0:
                    if (HasWood())
                    {
                        OnMakeFire?.Invoke();
                        _isPanelOpen = false;
                    }
                    break;
                case 1:
                    if (IsWaterNearby())
                    {
                        OnCollectWater?.Invoke();
                        _isPanelOpen = false;
                    }
                    break;
                case 2:
                    if (AreTreesNearby())
                    {
                        OnLookForWood?.Invoke();
                        _isPanelOpen = false;
                    }
                    break;
                case 3:
                    // Option 3 has no requirement and always fires.
                    OnLocateMonster?.Invoke();
                    _isPanelOpen = false;
                    break;
            }
        }

        public bool HasWood()
        {
            if (_inventory == null) return false;
            // Wood is detected by case-insensitive substrings in the item type name, and items
            // without a known type are ignored. For example, "Oak Log" becomes "oak log", which
            // contains "log".
            foreach (var item in _inventory.Items)
            {
                var itemType = ItemTypeLoader.GetItemType(item.ItemID);
                if (itemType != null)
                {
                    var name = itemType.Name.ToLowerInvariant();
                    if (name.Contains("wood") || name.Contains("log") || name.Contains("branch") || name.Contains("timber"))
                        return true;
                }
            }
            return false;
        }

        public bool IsWaterNearby()
        {
            // A missing callback counts as not nearby.
            return _checkWaterNearby?.Invoke() ?? false;
        }

        public bool AreTreesNearby()
        {
            return _checkTreesNearby?.Invoke() ?? false;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont)
        {
            DrawButton(spriteBatch, pixel, font);
            
            if (_isPanelOpen)
                DrawPanel(spriteBatch, pixel, font, smallFont);
        }

        private void DrawButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
        {
            int x = (int)_buttonPosition.X;
            int y = (int)_buttonPosition.Y;

            // The theme is optional: without it no button background is drawn and the label is
            // white.
            var theme = Game1.Instance?.Theme;
            if (theme != null)
            {
                ProceduralUI.DrawButton(spriteBatch, pixel, ButtonBounds, theme.Palette,
                    _isPanelOpen ? ProceduralUI.ButtonState.Pressed : ProceduralUI.ButtonState.Normal);
            }

            // The 56 px icon is centred in the 100 px button (22 + 56 + 22).
            UiIcons.Draw(spriteBatch, UiIcon.Cooking, new Rectangle(x + 22, y + 4, 56, 56));

            Vector2 textSize = font.MeasureString("Survival");
            // The label is centred horizontally and sits 6 px above the button bottom.
            font.DrawText(spriteBatch, "Survival", 
                new Vector2(x + (ButtonWidth - textSize.X) / 2, y + ButtonHeight - textSize.Y - 6),
                theme?.Palette.InkDark ?? Color.White);
        }

        private void DrawPanel(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont)
        {
            int x = (int)_panelPosition.X;
            int y = (int)_panelPosition.Y;
            int totalHeight = HeaderHeight + (_optionNames.Length * (OptionHeight + OptionSpacing)) - OptionSpacing + 20;

            // Fixed dark fill with a 2 px border on every side, whatever the theme.
            spriteBatch.Draw(pixel, new Rectangle(x, y, PanelWidth, totalHeight), new Color(20, 20, 30, 240));

            var theme = Game1.Instance?.Theme;
            var border = new Color(100, 80, 60);
            spriteBatch.Draw(pixel, new Rectangle(x, y, PanelWidth, 2), border);
            spriteBatch.Draw(pixel, new Rectangle(x, y + totalHeight - 2, PanelWidth, 2), border);
            spriteBatch.Draw(pixel, new Rectangle(x, y, 2, totalHeight), border);
            spriteBatch.Draw(pixel, new Rectangle(x + PanelWidth - 2, y, 2, totalHeight), border);

            var cinzel = Game1.Instance?.CinzelFontSystem;
            // The cartouche needs both the theme and the Cinzel font system; otherwise plain gold
            // text is drawn.
            if (theme != null && cinzel != null)
            {
                ProceduralUI.DrawCartouche(spriteBatch, pixel,
                    new Rectangle(x + 8, y, PanelWidth - 16, HeaderHeight),
                    theme.Palette, "SURVIVAL", cinzel, null, UiIcon.Cooking);
            }
            else
            {
                font.DrawText(spriteBatch, "Survival", new Vector2(x + PanelPadding, y + 6), Color.Gold);
            }

            int contentY = y + HeaderHeight + 10;

            // Steps by the same OptionHeight + OptionSpacing as GetOptionAtPosition, so hover and
            // drawn rows match.
            for (int i = 0; i < _optionNames.Length; i++)
            {
                DrawOption(spriteBatch, pixel, font, smallFont, i, x + 10, contentY);
                contentY += OptionHeight + OptionSpacing;
            }
        }

        private void DrawOption(SpriteBatch spriteBatch, Texture2D pixel, 
            SpriteFontBase font, SpriteFontBase smallFont, int index, int x, int y)
        {
            // Leaves a 10 px margin on each side of the 200 px panel.
            int optionWidth = PanelWidth - 20;
            bool isAvailable = false;
            
            // Availability is evaluated on every draw, so the inventory scan and the nearby
            // callbacks run each frame while the panel is open.
            switch (index)
            {
                case 0: isAvailable = HasWood(); break;
                case 1: isAvailable = IsWaterNearby(); break;
                case 2: isAvailable = AreTreesNearby(); break;
                case 3: isAvailable = true; break;
            }

            bool isHovered = _hoveredOption == index;

            // Unavailability overrides hover, so a disabled option never lights up.
            Color bgColor;
            if (!isAvailable)
                bgColor = new Color(40, 40, 40);
            else if (isHovered)
                bgColor = new Color(60, 55, 50);
            else
                bgColor = new Color(45, 40, 35);

            spriteBatch.Draw(pixel, new Rectangle(x, y, optionWidth, OptionHeight), bgColor);

            Color borderColor = isAvailable ? 
                (isHovered ? Color.Gold : new Color(80, 70, 60)) : 
                new Color(50, 50, 50);

            spriteBatch.Draw(pixel, new Rectangle(x, y, optionWidth, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y + OptionHeight - 1, optionWidth, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, OptionHeight), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x + optionWidth - 1, y, 1, OptionHeight), borderColor);

            // The icon's vertical centre is 18 px down the 36 px option.
            DrawOptionIcon(spriteBatch, pixel, index, x + 6, y + 18, isAvailable);

            Color textColor = isAvailable ? 
                (isHovered ? Color.White : new Color(220, 220, 220)) : 
                new Color(120, 120, 120);

            font.DrawText(spriteBatch, _optionNames[index], 
                new Vector2(x + 32, y + 4), 
                textColor);

            Color reqColor = isAvailable ? new Color(100, 200, 100) : new Color(200, 100, 100);
            // Available options show "Ready" in green instead of their requirement.
            string requirement = isAvailable ? "Ready" : _optionRequirements[index];
            smallFont.DrawText(spriteBatch, requirement, 
                new Vector2(x + 32, y + 20), 
                reqColor);
        }

        private void DrawOptionIcon(SpriteBatch spriteBatch, Texture2D pixel, int index, int x, int y, bool isAvailable)
        {
            Color color = isAvailable ? Color.White : Color.White * 0.4f;
            // A 24 px square. Given y = option top + 18, its top is option top + 6; given x =
            // option left + 6, its left is option left + 4.
            var r = new Rectangle(x - 2, y - 12, 24, 24);

            if (index == 1 || index == 2)
            {
                // Options 1 and 2 draw textures from the item icon loader, and nothing is drawn if
                // the loader is missing or returns something other than a Texture2D.
                uint iconId = index == 1 ? 4009001u : 4009000u;
                var tex = _iconLoader?.GetIcon(iconId);
                if (tex is Texture2D t2d) spriteBatch.Draw(t2d, r, color);
                return;
            }

            // Indices 0 and 3 use built-in UI icons instead.
            var icon = index == 0 ? UiIcon.Campfire : UiIcon.Chest;
            UiIcons.Draw(spriteBatch, icon, r, color);
        }

        public void ClosePanel()
        {
            _isPanelOpen = false;
            _hoveredOption = -1;
        }

        public void TogglePanel()
        {
            // Unlike a click, toggling here does not set ClickConsumed.
            _isPanelOpen = !_isPanelOpen;
            if (!_isPanelOpen)
                _hoveredOption = -1;
        }

        /// <summary>
        /// Always reported visible, since the button is always drawn.
        /// </summary>
        bool IUiSurface.UiVisible { get => true; }
        Rectangle IUiSurface.UiBounds
        {
            get
            {
                if (!_isPanelOpen) return ButtonBounds;
                // The union also covers the 10 px gap between the panel and the button.
                return Rectangle.Union(ButtonBounds, PanelBounds);
            }
        }
        Rectangle IUiSurface.UiDragBounds { get => ButtonBounds; }
        /// <summary>
        /// Positions shift at once so a drag shows before the next UpdatePosition. The offset is
        /// also stored so later UpdatePosition calls keep it.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _uiOffset += d.ToVector2(); _buttonPosition += d.ToVector2(); _panelPosition += d.ToVector2(); }
        private Vector2 _uiOffset;
    }
}
