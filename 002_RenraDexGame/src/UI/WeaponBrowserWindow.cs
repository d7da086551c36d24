/*
 * Shows a draggable window listing the weapons defined in the model config, with a typed filter, a
 * right/left hand toggle and buttons that step a shared scale value. Initialize builds an icon
 * loader and fills the list. LoadWeapons keeps one entry per mesh id and sorts the entries, and
 * ApplyFilter derives the visible subset and resets scrolling. Each frame, Update turns mouse and
 * key edges into drag, close, filter, scroll, hover, selection and button effects, and stores the
 * states for the next edge check. Draw paints from the same layout math and reads the hover flags
 * Update left behind, so Update should run first for highlights to be current.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Rendering;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.C3;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace RenraDex.Game.UI
{
    public class WeaponBrowserWindow : IUiSurface
    {
        /// <summary>
        /// Static, so every window shares one value. Minus clamps at 0.01, plus has no upper bound
        /// and Reset sets it back to 1.0.
        /// </summary>
        public static float AnchorScaleOverride { get; set; } = 1.0f;
        private const int WindowWidth = 340;
        private const int TitleBarHeight = 36;
        private const int SearchBarHeight = 32;
        private const int BorderWidth = 2;
        /// <summary>
        /// The list starts 72 px below the window top (36 + 32 + 4).
        /// </summary>
        private const int ListStartY = TitleBarHeight + SearchBarHeight + 4;
        private const int RowHeight = 42;
        private const int RowPadding = 2;
        private const int IconSize = 38;
        private const int VisibleRows = 10;
        private const int ListPadX = 8;
        private const int SlotToggleHeight = 32;
        private const int ScalePanelHeight = 36;
        /// <summary>
        /// Footer holds the hand toggle and scale rows: 36 + 32 + 16 = 84 px.
        /// </summary>
        private const int FooterHeight = ScalePanelHeight + SlotToggleHeight + 16;
        /// <summary>
        /// Static initializers run in text order, so this must stay above WindowHeight; otherwise
        /// WindowHeight would read ListHeight as 0. The value is 10 × (42 + 2) = 440 px.
        /// </summary>
        private static readonly int ListHeight = VisibleRows * (RowHeight + RowPadding);
        /// <summary>
        /// 72 + 440 + 84 = 596 px. The title cartouche above the window is not included.
        /// </summary>
        private static readonly int WindowHeight = ListStartY + ListHeight + FooterHeight;

        private bool _isVisible;
        private Vector2 _position;
        private bool _isDragging;
        private Vector2 _dragOffset;
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;

        private readonly Theme _theme;
        private int _scrollOffset;
        /// <summary>
        /// Holds an index into _filteredWeapons (scroll offset already added), not a visible row
        /// number. -1 means nothing is hovered.
        /// </summary>
        private int _hoveredRow = -1;
        private string _filterText = "";
        /// <summary>
        /// Sent with every selection. Toggle does not reset it, so the chosen hand survives closing
        /// and reopening.
        /// </summary>
        private bool _isRightHand = true;

        private bool _rightButtonHovered;
        private bool _leftButtonHovered;
        private bool _closeButtonHovered;
        private bool _scaleMinusHovered;
        private bool _scalePlusHovered;
        private bool _scaleResetHovered;
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Reaches 16 px above _position so the title cartouche, drawn at y - 16, counts as part of
        /// the surface.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
        Rectangle IUiSurface.UiDragBounds
        {
            get
            {
                var bounds = ((IUiSurface)this).UiBounds;
                // The drag handle is just that 16 px strip above the panel, inset 8 px on the left
                // and 56 px narrower than the bounds (284 px for the 340 px window). Math.Max
                // keeps the width from going negative.
                return new Rectangle(bounds.X + 8, bounds.Y, Math.Max(0, bounds.Width - 56), 16);
            }
        }
        /// <summary>
        /// Moves by the delta with no clamping; ConstrainToScreen is a separate call.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();

        private ItemIconLoader? _iconLoader;
        /// <summary>
        /// Deduplicated and sorted by mesh id. Rebuilt only by LoadWeapons.
        /// </summary>
        private List<WeaponEntry> _allWeapons = new List<WeaponEntry>();
        /// <summary>
        /// The subset that rows, hover indices, scrolling and the count label all refer to.
        /// </summary>
        private List<WeaponEntry> _filteredWeapons = new List<WeaponEntry>();

        /// <summary>
        /// Arguments are the item id of the clicked row and true when the right hand is selected.
        /// </summary>
        public event Action<int, bool>? OnWeaponSelected;

        public bool IsVisible => _isVisible;

        public WeaponBrowserWindow(Theme theme)
        {
            _position = new Vector2(50, 80);
            _theme = theme;
        }

        /// <summary>
        /// Call this before the first Draw. Until it runs, the icon loader is null and every row
        /// draws a placeholder square.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath, ModelConfigManager configManager)
        {
            var textureLoader = new TextureLoader(graphicsDevice);
            // Tries the content manager first. It strips everything up to and including the first
            // "Content" segment and normalises slashes; for example "C:\game\Content\items\a.dds"
            // becomes "items/a.dds". If that yields no texture, it falls back to the raw path. Any
            // exception or miss returns null, which later shows as a placeholder icon.
            Func<string, Texture2D?> textureLoaderFunc = (path) =>
            {
                try
                {
                    if (RenraDex.Game.Content.GameContentManager.IsInitialized)
                    {
                        var contentPath = path;
                        if (path.Contains("Content"))
                        {
                            var contentIndex = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            contentPath = path.Substring(contentIndex + "Content".Length).TrimStart('\\', '/');
                        }
                        contentPath = contentPath.Replace('\\', '/');
                        var contentTexture = textureLoader.LoadTextureFromContent(contentPath, false);
                        if (contentTexture != null) return textureLoader.EnsurePremultiplied(contentTexture, true);
                    }
                    if (RenraDex.Core.Content.ContentFile.Exists(path))
                    {
                        var outtex = textureLoader.LoadTexture(path, false);
                        if (outtex != null) return textureLoader.EnsurePremultiplied(outtex, true);
                    }
                }
                catch { }
                return null;
            };

            _iconLoader = new ItemIconLoader();

            // The icon index is looked for in three places in order: as text from the content
            // manager, as a file under contentRootPath/config, and finally as a plain "items"
            // folder scan.
            var itemMinIconContent = RenraDex.Game.Content.GameContentManager.ReadText("config/ItemMinIcon.ini");
            if (itemMinIconContent != null)
                _iconLoader.InitializeWithAniContent(itemMinIconContent, contentRootPath, path => textureLoaderFunc(path));
            else
            {
                var iconConfigPath = Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
                if (RenraDex.Core.Content.ContentFile.Exists(iconConfigPath))
                    _iconLoader.InitializeWithAni(iconConfigPath, contentRootPath, path => textureLoaderFunc(path));
                else
                    _iconLoader.Initialize(Path.Combine(contentRootPath, "items"), path => textureLoaderFunc(path));
            }

            LoadWeapons(configManager);
        }

        /// <summary>
        /// Only the first part of each definition supplies the mesh id. The first definition the
        /// dictionary yields for a mesh id wins, so two items both using mesh 410 produce a single
        /// row.
        /// </summary>
        private void LoadWeapons(ModelConfigManager configManager)
        {
            _allWeapons.Clear();

            // With no weapon config the full list stays empty and no entries are added.
            if (configManager?.WeaponConfig == null)
                return;

            var seenMeshIds = new HashSet<int>();
            var weapons = new List<WeaponEntry>();

            foreach (var kvp in configManager.WeaponConfig.Equipment)
            {
                var def = kvp.Value;
                if (def.Parts.Count == 0)
                    continue;

                var meshId = def.Parts[0].MeshId;
                // Ids of zero or below are skipped, and HashSet.Add returning false marks a
                // duplicate mesh id.
                if (meshId <= 0 || !seenMeshIds.Add(meshId))
                    continue;

                // The display name may be null; rows then fall back to "Weapon {id}".
                var itemType = ItemTypeLoader.GetItemType((uint)def.ItemId);

                weapons.Add(new WeaponEntry
                {
                    ItemId = def.ItemId,
                    MeshId = meshId,
                    DisplayName = itemType?.DisplayName
                });
            }

            // Mesh ids are unique after deduplication, so the sort order is fully determined.
            weapons.Sort((a, b) => a.MeshId.CompareTo(b.MeshId));

            _allWeapons = weapons;
            ApplyFilter();
        }

        /// <summary>
        /// Matches case-insensitively as a substring of the mesh id, the display name or the item
        /// id. For example, "12" keeps mesh 1203 and also item 5120. Scroll and hover reset because
        /// the old offset may lie past the end of the new list.
        /// </summary>
        private void ApplyFilter()
        {
            if (string.IsNullOrWhiteSpace(_filterText))
            {
                // A copy is taken so later filtering never changes _allWeapons.
                _filteredWeapons = new List<WeaponEntry>(_allWeapons);
            }
            else
            {
                var filter = _filterText.Trim();
                _filteredWeapons = _allWeapons.Where(w =>
                    w.MeshId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (w.DisplayName?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    w.ItemId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }

            _scrollOffset = 0;
            _hoveredRow = -1;
        }

        /// <summary>
        /// Opening always starts with an empty filter at the top of the list. Closing leaves the
        /// state as it was.
        /// </summary>
        public void Toggle()
        {
            _isVisible = !_isVisible;
            if (_isVisible)
            {
                _scrollOffset = 0;
                _hoveredRow = -1;
                _filterText = "";
                ApplyFilter();
            }
        }

        public void Close()
        {
            _isVisible = false;
        }

        /// <summary>
        /// Min runs before Max, so on a screen shorter than the window the top-left corner wins.
        /// For example, height 500 gives Min(y, -96) and then Max → 0. The 16 px strip above the
        /// panel is not taken into account.
        /// </summary>
        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            var x = Math.Max(0f, Math.Min(_position.X, screenWidth - WindowWidth));
            var y = Math.Max(0f, Math.Min(_position.Y, screenHeight - WindowHeight));
            _position = new Vector2(x, y);
        }

        /// <summary>
        /// Covers only the panel rectangle, not the strip above it that UiBounds includes.
        /// Scrolling uses this test.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
        }

        /// <summary>
        /// Does nothing while hidden, so the stored previous states stay from the last visible
        /// frame.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            if (!_isVisible) return;

            int mouseX = mouseState.X;
            int mouseY = mouseState.Y;
            // A click is the frame the left button goes from released to pressed, so holding the
            // button fires only once.
            bool clicked = mouseState.LeftButton == ButtonState.Pressed &&
                          _previousMouseState.LeftButton == ButtonState.Released;

            var closeButtonRect = GetCloseButtonRect();
            _closeButtonHovered = closeButtonRect.Contains(mouseX, mouseY);
            // Checked before dragging because the close button sits inside the title band. A click
            // there closes the window instead of starting a drag.
            if (clicked && _closeButtonHovered)
            {
                Close();
                // The states are still recorded so that, when the window reopens, edge detection
                // compares against this frame rather than an older one.
                _previousMouseState = mouseState;
                _previousKeyState = keyState;
                return;
            }

            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                // A drag starts only on a fresh press inside the top 36 px of the panel. It then
                // follows the mouse while the button is held, even outside the window, and ends on
                // release.
                if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released &&
                    mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                    mouseY >= _position.Y && mouseY < _position.Y + TitleBarHeight)
                {
                    _isDragging = true;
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

            // Typing reaches the filter every visible frame, whether or not the mouse is over the
            // window.
            HandleTextInput(keyState);

            // Each change of the wheel moves exactly one row, whatever its size. A positive delta
            // (wheel up) lowers the offset. With 25 matches the offset is clamped to 0–15.
            int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
            if (scrollDelta != 0 && IsMouseOver(mouseX, mouseY))
            {
                int maxScroll = Math.Max(0, _filteredWeapons.Count - VisibleRows);
                _scrollOffset = Math.Clamp(_scrollOffset - (scrollDelta > 0 ? 1 : -1), 0, maxScroll);
            }

            _hoveredRow = -1;
            int listX = (int)_position.X + ListPadX;
            int listY = (int)_position.Y + ListStartY;
            int listW = WindowWidth - ListPadX * 2;

            if (mouseX >= listX && mouseX < listX + listW &&
                mouseY >= listY && mouseY < listY + ListHeight)
            {
                int relativeY = mouseY - listY;
                // Rows are 44 px apart, and the 2 px gap counts as part of the row above. For
                // example, 100 px below the list top gives row 2, which becomes entry 2 +
                // _scrollOffset.
                int clickedRow = relativeY / (RowHeight + RowPadding);
                if (clickedRow >= 0 && clickedRow < VisibleRows)
                {
                    int actualIndex = clickedRow + _scrollOffset;
                    if (actualIndex >= 0 && actualIndex < _filteredWeapons.Count)
                    {
                        _hoveredRow = actualIndex;

                        if (clicked)
                        {
                            var selectedWeapon = _filteredWeapons[actualIndex];
                            OnWeaponSelected?.Invoke(selectedWeapon.ItemId, _isRightHand);
                        }
                    }
                }
            }

            // These numbers must match Draw. The row sits at y + 516, the right button starts at x
            // + 66 and the left button at x + 174, each 100 × 26.
            int slotToggleY = (int)_position.Y + ListStartY + ListHeight + 4;
            int slotBtnW = 100;
            int slotBtnH = 26;
            int rightBtnX = (int)_position.X + WindowWidth / 2 - slotBtnW - 4;
            int leftBtnX = (int)_position.X + WindowWidth / 2 + 4;

            // Hover flags are kept for Draw. The selected hand is drawn pressed whatever its hover
            // state.
            _rightButtonHovered = mouseX >= rightBtnX && mouseX < rightBtnX + slotBtnW &&
                                  mouseY >= slotToggleY && mouseY < slotToggleY + slotBtnH;
            _leftButtonHovered = mouseX >= leftBtnX && mouseX < leftBtnX + slotBtnW &&
                                 mouseY >= slotToggleY && mouseY < slotToggleY + slotBtnH;

            if (clicked && _rightButtonHovered)
            {
                _isRightHand = true;
            }
            if (clicked && _leftButtonHovered)
            {
                _isRightHand = false;
            }

            // Scale controls panel hit detection
            int scalePanelY = slotToggleY + slotBtnH + 6;
            int scaleBtnW = 32;
            int scaleBtnH = 24;
            int scaleMinusX = (int)_position.X + 8;
            int scaleLabelX = scaleMinusX + scaleBtnW + 4;
            int scalePlusX = (int)_position.X + WindowWidth - 8 - 50;

            _scaleMinusHovered = mouseX >= scaleMinusX && mouseX < scaleMinusX + scaleBtnW &&
                                  mouseY >= scalePanelY && mouseY < scalePanelY + scaleBtnH;
            _scalePlusHovered = mouseX >= scaleLabelX && mouseX < scaleLabelX + scaleBtnW &&
                                 mouseY >= scalePanelY && mouseY < scalePanelY + scaleBtnH;
            _scaleResetHovered = mouseX >= scalePlusX && mouseX < scalePlusX + 50 &&
                                 mouseY >= scalePanelY && mouseY < scalePanelY + scaleBtnH;

            if (clicked && _scaleMinusHovered)
            {
                // Steps of 0.05 clamp at 0.01, so 0.05 minus one step gives 0.01 rather than 0.
                AnchorScaleOverride = MathF.Max(0.01f, AnchorScaleOverride - 0.05f);
            }
            if (clicked && _scalePlusHovered)
            {
                AnchorScaleOverride += 0.05f;
            }
            if (clicked && _scaleResetHovered)
            {
                AnchorScaleOverride = 1.0f;
            }

            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// 22 × 20 at x + 314, y + 8, which lies inside the 36 px title band used for dragging.
        /// </summary>
        private Rectangle GetCloseButtonRect()
        {
            int btnWidth = 22;
            int btnHeight = 20;
            int padding = 8;
            return new Rectangle(
                (int)_position.X + WindowWidth - btnWidth - 4,
                (int)_position.Y + padding,
                btnWidth, btnHeight);
        }

        /// <summary>
        /// A Backspace edge removes one character and returns at once, so other keys pressed in
        /// that frame are ignored.
        /// </summary>
        private void HandleTextInput(KeyboardState keyState)
        {
            bool shift = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);

            if (keyState.IsKeyDown(Keys.Back) && !_previousKeyState.IsKeyDown(Keys.Back) && _filterText.Length > 0)
            {
                _filterText = _filterText[..^1];
                ApplyFilter();
                return;
            }

            char? typedChar = null;
            // At most one character is added per frame. Letters take precedence, then top-row
            // digits, then numpad digits, then space. Within a group the lowest key wins. Keys.A
            // to Z and each digit range are contiguous in the Keys enum, which makes the offset
            // arithmetic valid.
            for (Keys key = Keys.A; key <= Keys.Z; key++)
            {
                if (keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key))
                {
                    // Shift+C gives 'A' + 2 = 'C'. Case does not affect matching, because
                    // ApplyFilter compares ignoring case.
                    typedChar = (char)(shift ? 'A' + (key - Keys.A) : 'a' + (key - Keys.A));
                    break;
                }
            }

            if (typedChar == null)
            {
                for (Keys key = Keys.D0; key <= Keys.D9; key++)
                {
                    if (keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key))
                    {
                        typedChar = (char)('0' + (key - Keys.D0));
                        break;
                    }
                }
            }

            if (typedChar == null)
            {
                for (Keys key = Keys.NumPad0; key <= Keys.NumPad9; key++)
                {
                    if (keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key))
                    {
                        typedChar = (char)('0' + (key - Keys.NumPad0));
                        break;
                    }
                }
            }

            if (typedChar == null && keyState.IsKeyDown(Keys.Space) && !_previousKeyState.IsKeyDown(Keys.Space))
            {
                typedChar = ' ';
            }

            // The filter is capped at 20 characters, and further key presses are dropped.
            if (typedChar != null && _filterText.Length < 20)
            {
                _filterText += typedChar;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Fonts come from Game1.Instance.CinzelFontSystem. Hover states shown here are the ones
        /// computed by the last Update.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.FontSystem fontSystem)
        {
            if (!_isVisible) return;

            var palette = _theme.Palette;
            var fss = Game1.Instance.CinzelFontSystem;
            var titleFont = fss.GetFont(16f);
            var itemFontSmall = fss.GetFont(13f);
            var itemFontBig = fss.GetFont(14f);

            int x = (int)_position.X;
            int y = (int)_position.Y;

            var panelRect = new Rectangle(x, y, WindowWidth, WindowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, panelRect, palette,
                _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture, opacity: 1.0f);

            // A 180 px cartouche centred on the window, starting 16 px above the panel, which is
            // why UiBounds reaches above _position.
            var titleRect = new Rectangle(x + WindowWidth / 2 - 90, y - 16, 180, TitleBarHeight - 4);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, titleRect, palette, "WEAPONS", fss);

            var closeRect = GetCloseButtonRect();
            var closeState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, palette, closeState);
            var closeFont = fss.GetFont(13f);
            var xSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - xSize.X) / 2, closeRect.Y + (closeRect.Height - xSize.Y) / 2 - 1), palette.InkDark);

            int searchY = y + TitleBarHeight + 2;
            int searchX = x + 8;
            int searchW = WindowWidth - 16;
            int searchH = SearchBarHeight - 4;

            spriteBatch.Draw(pixel, new Rectangle(searchX, searchY, searchW, searchH), palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, searchX, searchY, searchW, searchH, palette.GoldDeep, 1);

            // A trailing underscore acts as a caret. The placeholder is drawn at 45% alpha only
            // while the filter is empty.
            string displayText = _filterText.Length > 0 ? _filterText + "_" : "Filter by name or mesh ID...";
            var searchTextColor = _filterText.Length > 0 ? palette.InkDark : new Color(palette.InkDark, 0.45f);
            itemFontSmall.DrawText(spriteBatch, displayText,
                new Vector2(searchX + 6, searchY + 5), searchTextColor);

            // Shows matches over total, e.g. "7/120".
            string countText = $"{_filteredWeapons.Count}/{_allWeapons.Count}";
            var countSize = itemFontSmall.MeasureString(countText);
            itemFontSmall.DrawText(spriteBatch, countText,
                new Vector2(searchX + searchW - countSize.X - 6, searchY + 7), new Color(palette.InkDark, 0.5f));

            DrawItemList(spriteBatch, pixel, titleFont, itemFontSmall, x, y, palette);

            // Hand slot toggle buttons
            int slotToggleY = y + ListStartY + ListHeight + 4;
            int slotBtnW = 100;
            int slotBtnH = 26;
            int rightBtnX = x + WindowWidth / 2 - slotBtnW - 4;
            int leftBtnX = x + WindowWidth / 2 + 4;

            // The selected hand shows as pressed with gold text, and hover applies only to the
            // other button.
            var rightState = _isRightHand ? ProceduralUI.ButtonState.Pressed : _rightButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(rightBtnX, slotToggleY, slotBtnW, slotBtnH), palette, rightState);
            var rightText = "Right Hand";
            var rightSize = itemFontBig.MeasureString(rightText);
            ProceduralUI.DrawTextSmooth(spriteBatch, itemFontBig, rightText,
                new Vector2(rightBtnX + (slotBtnW - rightSize.X) / 2, slotToggleY + (slotBtnH - rightSize.Y) / 2 - 1),
                _isRightHand ? palette.Gold : palette.InkDark);

            var leftState = !_isRightHand ? ProceduralUI.ButtonState.Pressed : _leftButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(leftBtnX, slotToggleY, slotBtnW, slotBtnH), palette, leftState);
            var leftText = "Left Hand";
            var leftSize = itemFontBig.MeasureString(leftText);
            ProceduralUI.DrawTextSmooth(spriteBatch, itemFontBig, leftText,
                new Vector2(leftBtnX + (slotBtnW - leftSize.X) / 2, slotToggleY + (slotBtnH - leftSize.Y) / 2 - 1),
                !_isRightHand ? palette.Gold : palette.InkDark);

            // Scale controls panel
            int scalePanelY = slotToggleY + slotBtnH + 6;
            int scaleBtnW = 32;
            int scaleBtnH = 24;
            int scaleMinusX = x + 8;
            int scaleLabelX = scaleMinusX + scaleBtnW + 4;
            int scalePlusX = x + WindowWidth - 8 - 50;

            var scaleMinusState = _scaleMinusHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(scaleMinusX, scalePanelY, scaleBtnW, scaleBtnH), palette, scaleMinusState);
            var scaleMinusSize = itemFontBig.MeasureString("-");
            itemFontBig.DrawText(spriteBatch, "-",
                new Vector2(scaleMinusX + (scaleBtnW - scaleMinusSize.X) / 2, scalePanelY + (scaleBtnH - scaleMinusSize.Y) / 2),
                palette.InkDark);

            var scalePlusState = _scalePlusHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(scaleLabelX, scalePanelY, scaleBtnW, scaleBtnH), palette, scalePlusState);
            var scalePlusSize = itemFontBig.MeasureString("+");
            itemFontBig.DrawText(spriteBatch, "+",
                new Vector2(scaleLabelX + (scaleBtnW - scalePlusSize.X) / 2, scalePanelY + (scaleBtnH - scalePlusSize.Y) / 2),
                palette.InkDark);

            // Two decimals, e.g. "Scale: 1.05".
            string scaleText = $"Scale: {AnchorScaleOverride:F2}";
            var scaleSize = itemFontBig.MeasureString(scaleText);
            int labelTextX = scaleLabelX + scaleBtnW + 8;
            itemFontBig.DrawText(spriteBatch, scaleText,
                new Vector2(labelTextX, scalePanelY + (scaleBtnH - scaleSize.Y) / 2),
                palette.Gold);

            var scaleResetState = _scaleResetHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(scalePlusX, scalePanelY, 50, scaleBtnH), palette, scaleResetState);
            var resetText = "Reset";
            var resetSize = itemFontBig.MeasureString(resetText);
            ProceduralUI.DrawTextSmooth(spriteBatch, itemFontBig, resetText,
                new Vector2(scalePlusX + (50 - resetSize.X) / 2, scalePanelY + (scaleBtnH - resetSize.Y) / 2 - 1), palette.InkDark);
        }

        /// <summary>
        /// Draws only rows from _scrollOffset onward. Update and ApplyFilter keep the offset
        /// between 0 and count − 10, so visibleCount is 0 when the list is empty.
        /// </summary>
        private void DrawItemList(SpriteBatch spriteBatch, Texture2D pixel,
            FontStashSharp.SpriteFontBase nameFont, FontStashSharp.SpriteFontBase meshFont,
            int x, int y, ThemePalette palette)
        {
            int listX = x + ListPadX;
            int listY = y + ListStartY;
            int listW = WindowWidth - ListPadX * 2;

            spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight), palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, listX, listY, listW, ListHeight, palette.GoldDeep, 1);

            int visibleCount = Math.Min(_filteredWeapons.Count - _scrollOffset, VisibleRows);

            for (int i = 0; i < visibleCount; i++)
            {
                int entryIndex = i + _scrollOffset;
                var weapon = _filteredWeapons[entryIndex];
                int rowY = listY + i * (RowHeight + RowPadding);
                bool isHovered = (entryIndex == _hoveredRow);

                // Stripes follow the visible position i, not the entry index, so the pattern stays
                // fixed on screen while scrolling.
                var rowBg = isHovered
                    ? new Color(palette.Parchment, 0.5f)
                    : (i % 2 == 0 ? new Color(palette.ParchmentDark, 0.85f) : new Color(palette.Parchment, 0.4f));
                spriteBatch.Draw(pixel, new Rectangle(listX, rowY, listW, RowHeight), rowBg);

                // A 2 px line at the row bottom fills the RowPadding gap between rows.
                spriteBatch.Draw(pixel, new Rectangle(listX, rowY + RowHeight, listW, 2), new Color(palette.GoldDeep, 0.3f));

                int iconX = listX + 4;
                int iconY = rowY + RowPadding;

                // Icons are looked up by item id. A missing icon, or a null loader, draws a plain
                // square of the same size.
                var icon = _iconLoader?.GetIcon((uint)weapon.ItemId) as Texture2D;
                if (icon != null)
                {
                    spriteBatch.Draw(icon, new Rectangle(iconX, iconY, IconSize, IconSize), Color.White);
                }
                else
                {
                    spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, IconSize, IconSize), palette.ParchmentDark);
                }

                int textX = iconX + IconSize + 8;
                string nameText = weapon.DisplayName ?? $"Weapon {weapon.ItemId}";
                nameFont.DrawText(spriteBatch, nameText,
                    new Vector2(textX, rowY + 3),
                    isHovered ? palette.Gold : palette.InkDark);

                // The second line, 23 px down, shows the mesh and item ids that the filter also
                // matches.
                string meshText = $"Mesh: {weapon.MeshId}  |  ID: {weapon.ItemId}";
                meshFont.DrawText(spriteBatch, meshText,
                    new Vector2(textX, rowY + 23),
                    new Color(palette.InkDark, 0.55f));
            }

            if (_filteredWeapons.Count == 0)
            {
                // Tells an empty source list apart from a filter that removed every entry.
                string emptyMsg = _allWeapons.Count == 0 ? "No weapons loaded" : "No matches";
                var msgSize = nameFont.MeasureString(emptyMsg);
                nameFont.DrawText(spriteBatch, emptyMsg,
                    new Vector2(listX + (listW - msgSize.X) / 2, listY + ListHeight / 2 - msgSize.Y / 2),
                    new Color(palette.InkDark, 0.4f));
            }

            if (_filteredWeapons.Count > VisibleRows)
            {
                int sbarX = listX + listW - 5;
                // The thumb height is proportional to the visible share, with a minimum of 20 px.
                // For 40 matches: 10/40 = 0.25 gives 110 px. At offset 15 of max 30 the thumb sits
                // (440 − 110) × 0.5 = 165 px down.
                float visibleRatio = (float)VisibleRows / _filteredWeapons.Count;
                int sbarH = (int)(ListHeight * visibleRatio);
                sbarH = Math.Max(20, sbarH);
                float scrollRatio = (float)_scrollOffset / Math.Max(1, _filteredWeapons.Count - VisibleRows);
                int sbarY = listY + (int)((ListHeight - sbarH) * scrollRatio);

                spriteBatch.Draw(pixel, new Rectangle(sbarX, listY, 5, ListHeight), palette.ParchmentDark);
                spriteBatch.Draw(pixel, new Rectangle(sbarX, sbarY, 5, sbarH), palette.Gold);
            }
        }

        /// <summary>
        /// Draws four strips inside the given rectangle, so the border takes space from the content
        /// area rather than adding to it.
        /// </summary>
        private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel,
            int x, int y, int w, int h, Color color, int thickness)
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, w, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y + h - thickness, w, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, h), color);
            spriteBatch.Draw(pixel, new Rectangle(x + w - thickness, y, thickness, h), color);
        }

        /// <summary>
        /// A per-row record built once in LoadWeapons. DisplayName may be null when the item type
        /// is unknown.
        /// </summary>
        private class WeaponEntry
        {
            public int ItemId;
            public int MeshId;
            public string? DisplayName;
        }
    }
}
