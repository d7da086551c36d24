using System;
using System.Collections.Generic;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;
using RenraDex.Core.Models.Items;
using RenraDex.Core;
using Category = RenraDex.Core.Network.Packets.MsgRecipeCatalog.Category;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Renders a scrollable list of recipes per category with per-recipe craft / track buttons.
    ///
    /// Pages of 8 recipes are requested lazily through <see cref="OnPageRequest"/> as the user scrolls.
    ///
    /// <para>
    /// Events fire once per click — we track mouse edges inside Update so holding LMB doesn't spam the callback.
    /// </para>
    /// </summary>
    public class RecipeBookPanel : IUiSurface
    {
        private readonly Inventory _inventory;
        private readonly Theme _theme;

        private ItemIconLoader _iconLoader;

        // ---- layout constants ---------------------------------------------------------------------------------------
        private const int WindowWidth   = 480;
        private const int WindowHeight  = 680;
        private const int Padding       = 18;
        private const int CategoryHeight = 36;
        private const int RowHeight      = 34;
        private const int ButtonHeight   = 38;
        private const int DetailMinHeight = 240;
        private const int IngredientIconSz = 26;

        private bool _isVisible;
        private bool _isDragging;
        private Vector2 _dragOffset;

        private Category _activeCategory = Category.Cure;
        private uint     _selectedRecipeId;
        private float    _scrollOffset;

        private bool _closeHovered;
        private bool _craftHovered;
        private bool _trackHovered;
        // The recipe the last TRACK click asked for, and the one the panel shows as tracked.
        private uint _lastTrackRequest, _trackedRecipeId;

        /// <summary>Client-side filter: show only recipes whose ingredients are all in the inventory.
        ///  Uses the loaded recipe cache — recipes that haven't reached the client yet stay hidden under
        ///  this filter, which is fine for "what can I craft NOW?".</summary>
        private bool _showOnlyAvailable;
        private bool _filterCheckboxHovered;

        private MouseState _previousMouseState;

        // Filter checkbox row — full-width cartouche-less row inserted between the category tabs and the list.
        private const int FilterRowHeight = 26;

        public bool IsVisible => _isVisible;
        public Vector2 Position
        {
            get => _position;
            set => _position = value;
        }
        private Vector2 _position = new Vector2(0, 0);

        /// <summary>Fires when the user clicks CRAFT for the selected recipe.</summary>
        public event Action<MsgRecipeCatalog.Recipe> OnCraft;

        /// <summary>Fires when the user clicks TRACK for the selected recipe.</summary>
        public event Action<MsgRecipeCatalog.Recipe> OnTrack;

        /// <summary>Fires when the panel wants another page.
        /// Sent lazily from <see cref="Update"/> when (a) the category has nothing loaded and no known total yet, or (b) the user
        /// has scrolled within one screen of the loaded end of the list.</summary>
        public event Action<MsgRecipeCatalog.Category, ushort> OnPageRequest;

        public RecipeBookPanel(Inventory inventory, Theme theme)
        {
            _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            _theme     = theme ?? throw new ArgumentNullException(nameof(theme));
        }

        public void SetIconLoader(ItemIconLoader loader) => _iconLoader = loader;

        public void Show() => _isVisible = true;
        public void Hide() => _isVisible = false;
        public void Toggle() => _isVisible = !_isVisible;

        /// <summary>
        /// Called after a TRACK click was handled: tracking the tracked recipe again turns it off,
        /// any other recipe becomes the tracked one, and its button then reads UNTRACK.
        /// </summary>
        public void RefreshTrackIndicator() =>
            _trackedRecipeId = _trackedRecipeId == _lastTrackRequest ? 0 : _lastTrackRequest;

        /// <summary>
        /// Uses half-open bounds: the right and bottom edges at +480 and +680 fall outside.
        /// </summary>
        public bool IsMouseOver(int mx, int my)
            => _isVisible && mx >= _position.X && mx < _position.X + WindowWidth
                          && my >= _position.Y && my < _position.Y + WindowHeight;

        // ---- Update -------------------------------------------------------------------------------------------------

        public void Update(GameTime gameTime)
        {
            if (!_isVisible) return;

            MouseState mouse = Mouse.GetState();

            // ---- Drag handling on the title bar ----
            Rectangle titleBar = GetTitleRect();
            Rectangle closeRect = GetCloseRect();
            _closeHovered = closeRect.Contains(mouse.X, mouse.Y);

            // Dragging starts only on the press edge inside the title strip. The close button sits
            // in the same strip and is excluded, so clicking X doesn't also begin a drag.
            if (mouse.LeftButton == ButtonState.Pressed
                && _previousMouseState.LeftButton == ButtonState.Released
                && titleBar.Contains(mouse.X, mouse.Y)
                && !_closeHovered)
            {
                _isDragging = true;
                // Keeps the grab point fixed under the cursor instead of snapping the corner to
                // it.
                _dragOffset = new Vector2(mouse.X - _position.X, mouse.Y - _position.Y);
            }
            if (_isDragging)
            {
                // Dragging ends on release even if the cursor has left the title bar, so a fast
                // drag isn't lost.
                if (mouse.LeftButton == ButtonState.Released)
                    _isDragging = false;
                else
                    _position = new Vector2(mouse.X - _dragOffset.X, mouse.Y - _dragOffset.Y);
            }

            // ---- Category tab clicks ----
            Category[] categories = AllCategories();
            for (int i = 0; i < categories.Length; i++)
            {
                Rectangle r = GetCategoryRect(i);
                if (r.Contains(mouse.X, mouse.Y)
                    && mouse.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    _activeCategory = categories[i];
                    // Scroll and selection belong to the previous category's list, so both are
                    // cleared.
                    _scrollOffset   = 0;
                    _selectedRecipeId = 0;
                    LogFile.Write($"[RecipeBook] Switched to {_activeCategory}");
                }
            }

            // ---- Filter checkbox toggle ----
            Rectangle filterRect = GetFilterCheckboxRect();
            _filterCheckboxHovered = filterRect.Contains(mouse.X, mouse.Y);
            if (_filterCheckboxHovered
                && mouse.LeftButton == ButtonState.Pressed
                && _previousMouseState.LeftButton == ButtonState.Released)
            {
                _showOnlyAvailable = !_showOnlyAvailable;
                // Scroll is reset but the selection is not, so a recipe hidden by the filter can
                // stay selected and shown in the detail area.
                _scrollOffset      = 0;   // filtered list is shorter — reset scroll and let the user re-navigate
            }

            // ---- Lazy pagination: trigger next-page fetch when we've scrolled near the loaded end ----
            EnsurePagesRequested();

            // ---- Scroll wheel over the recipe list ----
            Rectangle listRect = GetListRect();
            if (listRect.Contains(mouse.X, mouse.Y))
            {
                int wheel = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (wheel != 0)
                {
                    // MonoGame reports wheel movement as a cumulative value, so only the change
                    // since last frame is used. A standard notch of 120 scrolls 60px, and
                    // scrolling up (positive) moves the list toward the top.
                    _scrollOffset -= wheel * 0.5f;
                    ClampScroll();
                }

                // Row click → select recipe. Rows are 34px; rows above _scrollOffset are skipped.
                if (mouse.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    // Converts the click into an index into the visible row list. With the list
                    // 50px below its top and 40px scrolled, (50 + 40) / 34 = row 2. The list built
                    // below must be filtered exactly as in Draw, or a click selects a different
                    // recipe than the one drawn under the cursor.
                    int row = (mouse.Y - listRect.Y + (int)_scrollOffset) / RowHeight;
                    var loaded = RecipeCatalogCache.EnumerateLoaded(_activeCategory).ToList();
                    var filtered = _showOnlyAvailable
                        ? loaded.Where(r => RecipeCatalogCache.HasIngredients(_inventory, r)).ToList()
                        : loaded;
                    // Clicks below the last loaded row, or on the placeholder row, select nothing.
                    if (row >= 0 && row < filtered.Count)
                        _selectedRecipeId = filtered[row].Id;
                }
            }

            // ---- Action buttons ----
            MsgRecipeCatalog.Recipe? selected = SelectedRecipe();
            // Button hover flags update only while a recipe is selected; otherwise they keep their
            // last value, and the buttons are not drawn.
            if (selected.HasValue)
            {
                Rectangle craftRect = GetActionButtonRect(0);
                Rectangle trackRect = GetActionButtonRect(1);
                _craftHovered = craftRect.Contains(mouse.X, mouse.Y);
                _trackHovered = trackRect.Contains(mouse.X, mouse.Y);

                if (mouse.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    // A click lands on only one button, so at most one event fires per press.
                    if (_craftHovered)
                    {
                        // The handler is wrapped so an exception cannot abort Update before
                        // _previousMouseState is saved. If it were not saved, the same press would
                        // be read as a new click on the next frame and fire again.
                        try { OnCraft?.Invoke(selected.Value); }
                        catch (Exception ex) { LogFile.Error("[RecipeBook] OnCraft threw: " + ex.Message); }
                    }
                    else if (_trackHovered)
                    {
                        _lastTrackRequest = selected.Value.Id;
                        try { OnTrack?.Invoke(selected.Value); }
                        catch (Exception ex) { LogFile.Error("[RecipeBook] OnTrack threw: " + ex.Message); }
                    }
                }
            }

            // ---- Close button ----
            if (_closeHovered
                && mouse.LeftButton == ButtonState.Pressed
                && _previousMouseState.LeftButton == ButtonState.Released)
            {
                _isVisible = false;
            }

            // Must stay the last statement. Every click test in this method compares against the
            // previous frame's button state, so storing it any earlier would hide the
            // press/release edge from later checks.
            _previousMouseState = mouse;
        }

        // ---- Draw ---------------------------------------------------------------------------------------------------

        public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible) return;

            // Prefers the game's shared font system and falls back to the one passed in when none
            // is set.
            FontSystem fonts = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            // Pre-warm cache so the first frame of a click / tab switch doesn't pay rasterization cost.
            fonts.GetFont(22); // header
            DynamicSpriteFont header  = fonts.GetFont(16);
            DynamicSpriteFont body    = fonts.GetFont(17);
            DynamicSpriteFont detail  = fonts.GetFont(19);
            DynamicSpriteFont tabFont = fonts.GetFont(15);
            DynamicSpriteFont smallFont = fonts.GetFont(16);

            // Panel + border
            Rectangle panel = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);
            ProceduralUI.DrawPanel(sb, pixel, panel, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Title cartouche + X
            int titleW = 250, titleH = ButtonHeight;
            Rectangle titleRect = new Rectangle(panel.X + (panel.Width - titleW) / 2, panel.Y - titleH / 2, titleW, titleH);
            ProceduralUI.DrawCartouche(sb, pixel, titleRect, _theme.Palette, "RECIPE BOOK", fonts);

            // Close X
            Rectangle closeRect = GetCloseRect();
            ProceduralUI.DrawButton(sb, pixel, closeRect, _theme.Palette, _closeHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal);
            var closeSize = smallFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(sb, smallFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - closeSize.X) / 2, closeRect.Y + (closeRect.Height - closeSize.Y) / 2 - 1),
                _theme.Palette.InkDark);

            // Loading state — until the first response for this category has arrived, show a loading placeholder
            // in the middle of the panel.
            bool gotResponse = RecipeCatalogCache.HasResponded(_activeCategory);
            int totalInCategory = RecipeCatalogCache.GetTotal(_activeCategory);

            // The tabs and filter are still drawn after this message, so the player can switch
            // away while a category loads.
            if (!gotResponse)
            {
                const string msg = "Loading recipes…";
                var ms = body.MeasureString(msg);
                ProceduralUI.DrawTextSmooth(sb, body, msg,
                    new Vector2(panel.X + (panel.Width - ms.X) / 2, panel.Y + panel.Height / 2 - ms.Y / 2),
                    _theme.Palette.InkDark * 0.7f);
            }

            // Category tabs — draw regardless of loading state so the user can switch tabs and kick off new pages.
            Category[] categories = AllCategories();
            for (int i = 0; i < categories.Length; i++)
            {
                Rectangle tabRect = GetCategoryRect(i);
                bool active = categories[i] == _activeCategory;
                sb.Draw(pixel, tabRect, active ? _theme.Palette.Highlight : _theme.Palette.ParchmentDark * 0.55f);
                if (active) sb.Draw(pixel, new Rectangle(tabRect.X, tabRect.Bottom - 2, tabRect.Width, 2), _theme.Palette.Gold);

                // Show total count next to the label so player knows how deep each category goes (e.g. "CURE (168)")
                int catTotal = RecipeCatalogCache.GetTotal(categories[i]);
                // A total of 0 shows "?" because 0 is also what the cache reports before any
                // response.
                string countStr = catTotal > 0 ? catTotal.ToString() : "?";
                string label = CategoryShort(categories[i]) + " (" + countStr + ")";
                var tSize = header.MeasureString(label);
                ProceduralUI.DrawTextSmooth(sb, header, label,
                    new Vector2(tabRect.X + (tabRect.Width - tSize.X) / 2, tabRect.Y + (tabRect.Height - tSize.Y) / 2),
                    _theme.Palette.InkDark * (active ? 1f : 0.65f));
            }

            // Filter checkbox — clickable text below the category tabs; drawn regardless of loading state.
            DrawFilterCheckbox(sb, pixel, header);

            // Stops here until the server has answered for this category. The list, detail area
            // and buttons need the total and the loaded rows.
            if (!gotResponse) return;

            // Recipe list
            Rectangle listRect = GetListRect();
            if (totalInCategory == 0)
            {
                sb.Draw(pixel, listRect, _theme.Palette.ParchmentDark * 0.55f);
                DrawBorder(sb, pixel, listRect, _theme.Palette.GoldDeep);
                const string msg = "No recipes in this category.";
                var ms = body.MeasureString(msg);
                ProceduralUI.DrawTextSmooth(sb, body, msg,
                    new Vector2(listRect.X + (listRect.Width - ms.X) / 2, listRect.Y + (listRect.Height - ms.Y) / 2),
                    _theme.Palette.InkDark * 0.6f);
                // An empty category returns early, skipping the detail area and action buttons.
                return;
            }
            else
            {
                sb.Draw(pixel, listRect, _theme.Palette.ParchmentDark * 0.55f);
                sb.Draw(pixel, new Rectangle(listRect.X, listRect.Y, listRect.Width, 1), _theme.Palette.GoldDeep);

                // Build the list view — either everything or only recipes the player can currently craft.
                var loaded = RecipeCatalogCache.EnumerateLoaded(_activeCategory).ToList();
                var rows = _showOnlyAvailable
                    ? loaded.Where(r => RecipeCatalogCache.HasIngredients(_inventory, r)).ToList()
                    : loaded;
                int totalInCategoryForCount = totalInCategory;

                // Wrap row drawing in a scissor rect so scrolled rows don't bleed past the panel edges.
                Rectangle savedScissor = sb.GraphicsDevice.ScissorRectangle;
                var savedRasterizer = sb.GraphicsDevice.RasterizerState;
                // SpriteBatch applies rasterizer state only at Begin, so the batch is ended and
                // restarted to turn on scissoring. The saved scissor and rasterizer are restored
                // below, so later draws in the same frame are not clipped.
                sb.End();

                RasterizerState scissorState = new RasterizerState { ScissorTestEnable = true };
                sb.GraphicsDevice.ScissorRectangle = listRect;
                sb.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: scissorState);

                for (int i = 0; i < rows.Count; i++)
                {
                    int rowY = listRect.Y + i * RowHeight - (int)_scrollOffset;
                    // Rows entirely above the list are skipped. The first row below the bottom
                    // ends the loop, because later rows are lower still.
                    if (rowY + RowHeight < listRect.Y) continue;
                    if (rowY > listRect.Bottom) break;

                    Rectangle rowRect = new Rectangle(listRect.X, rowY, listRect.Width, RowHeight);
                    bool selected = rows[i].Id == _selectedRecipeId;
                    if (selected) sb.Draw(pixel, rowRect, _theme.Palette.Highlight);

                    string name = rows[i].Name;
                    // A recipe without a name falls back to its result item id.
                    if (string.IsNullOrEmpty(name)) name = $"#{rows[i].ResultItemId}";

                    // Small "can craft" indicator — green tick for fully satisfied, blank otherwise.
                    bool canCraft = RecipeCatalogCache.HasIngredients(_inventory, rows[i]);
                    // The blank prefix is the same width in characters as the tick, so names stay
                    // roughly aligned.
                    string prefix = canCraft ? "✓ " : "   ";
                    Color nameColor = (canCraft ? new Color(150, 230, 150) : _theme.Palette.InkDark) * (selected ? 1f : 0.85f);
                    body.DrawText(sb, prefix + name,
                        new Vector2(rowRect.X + 10, rowRect.Y + (RowHeight - body.MeasureString("A").Y) / 2),
                        nameColor);
                }

                // "Loading more…" placeholder while fewer rows are shown than the category total.
                if (rows.Count < totalInCategoryForCount)
                {
                    int placeholderY = listRect.Y + rows.Count * RowHeight - (int)_scrollOffset;
                    if (placeholderY < listRect.Bottom && placeholderY + RowHeight >= listRect.Y)
                    {
                        const string placeholder = "Loading more…";
                        var ms = body.MeasureString(placeholder);
                        body.DrawText(sb, placeholder,
                            new Vector2(listRect.X + (listRect.Width - ms.X) / 2, placeholderY + (RowHeight - ms.Y) / 2),
                            _theme.Palette.InkDark * 0.55f);
                    }
                }

                sb.End();
                sb.GraphicsDevice.ScissorRectangle = savedScissor;
                sb.Begin(samplerState: SamplerState.PointClamp, blendState: BlendState.AlphaBlend, rasterizerState: savedRasterizer);
            }

            // Detail panel at bottom
            Rectangle detailRect = GetDetailRect();
            sb.Draw(pixel, detailRect, _theme.Palette.ParchmentDark * 0.4f);
            sb.Draw(pixel, new Rectangle(detailRect.X, detailRect.Y, detailRect.Width, 1), _theme.Palette.GoldDeep);

            MsgRecipeCatalog.Recipe? selected2 = SelectedRecipe();
            if (selected2.HasValue)
            {
                DrawDetail(sb, pixel, detail, tabFont, detailRect, selected2.Value);
            }
            else
            {
                const string msg = "Select a recipe to see ingredients.";
                var ms = tabFont.MeasureString(msg);
                ProceduralUI.DrawTextSmooth(sb, tabFont, msg,
                    new Vector2(detailRect.X + (detailRect.Width - ms.X) / 2, detailRect.Y + (detailRect.Height - ms.Y) / 2),
                    _theme.Palette.InkDark * 0.55f);
            }

            // Action buttons — CRAFT + TRACK
            if (selected2.HasValue)
            {
                DrawActionButton(sb, pixel, fonts, GetActionButtonRect(0), "CRAFT", _craftHovered, true);
                DrawActionButton(sb, pixel, fonts, GetActionButtonRect(1), selected2.Value.Id == _trackedRecipeId ? "UNTRACK" : "TRACK", _trackHovered, true);
            }
        }

        // ---- Sub-draws ----------------------------------------------------------------------------------------------

        private MsgRecipeCatalog.Recipe? SelectedRecipe()
        {
            // Id 0 means nothing is selected. A selected id that is no longer in the cache also
            // gives null.
            if (_selectedRecipeId == 0) return null;
            return RecipeCatalogCache.TryGet(_selectedRecipeId, out var r) ? r : null;
        }

        private void DrawDetail(SpriteBatch sb, Texture2D pixel, SpriteFontBase headFont, SpriteFontBase font,
                                Rectangle detailRect, MsgRecipeCatalog.Recipe recipe)
        {
            int x = detailRect.X + 12;
            int y = detailRect.Y + 10;
            int w = detailRect.Width - 24;

            string title = string.IsNullOrEmpty(recipe.Name) ? $"Recipe #{recipe.ResultItemId}" : recipe.Name;
            ProceduralUI.DrawTextSmooth(sb, headFont, title, new Vector2(x, y), _theme.Palette.Gold);

            // Measure the header font's line height so each subsequent draw lands on a uniform grid.
            int headerLineH = (int)headFont.MeasureString("A").Y;
            int bodyLineH   = (int)font.MeasureString("A").Y;

            y += headerLineH + 6;

            if (!string.IsNullOrEmpty(recipe.Description))
            {
                SpriteFontBase bdFont = font;
                int wrappedLineH = (int)bdFont.MeasureString("A").Y + 2;
                foreach (string line in WrapText(recipe.Description, bdFont, w))
                {
                    // Stops the description 80px above the bottom of the detail area, so
                    // ingredient lines still have room.
                    if (y + wrappedLineH > detailRect.Bottom - 80) break;
                    ProceduralUI.DrawTextSmooth(sb, bdFont, line, new Vector2(x, y), _theme.Palette.InkDark * 0.78f);
                    y += wrappedLineH;
                }
                y += 4;
            }

            ProceduralUI.DrawTextSmooth(sb, font, "Ingredients:", new Vector2(x, y), _theme.Palette.InkDark * 0.9f);
            y += bodyLineH + 4;

            // Each ingredient is drawn as an icon (26x26 sample) + "Name (have/need)" label.
            int ingredientIconSz = IngredientIconSz;

            foreach (var ing in recipe.Ingredients)
            {
                // Ingredients that would overflow the detail area are dropped, not clipped.
                if (y + ingredientIconSz > detailRect.Bottom - 4) break;

                int inBag  = RecipeCatalogCache.CountInBag(_inventory, ing.ItemId);
                int inBank = RecipeCatalogCache.CountInBank(ing.ItemId);
                // Green when the bag and bank together cover the quantity. The list's tick uses
                // HasIngredients, which can judge differently.
                Color statusColor = (inBag + inBank) >= ing.Quantity
                    ? new Color(150, 230, 150)
                    : new Color(220, 130, 110);

                // Icon slot — parchment quad if the atlas entry is missing, otherwise the item icon.
                Rectangle iconRect = new Rectangle(x, y, ingredientIconSz, ingredientIconSz);
                DrawItemIcon(sb, pixel, iconRect, ing.ItemId);

                string itemName = RenraDex.Core.Models.Items.ItemTypeLoader.GetItemType(ing.ItemId)?.Name
                                  ?? $"Item #{ing.ItemId}";
                // Show "have+bank / need" when the bank is loaded and holds some; otherwise "have / need" (no misleading "0+" prefix).
                string qtyStr = RecipeCatalogCache.BankAvailable && inBank > 0
                    ? $"({inBag}+{inBank}/{ing.Quantity})"
                    : $"({inBag}/{ing.Quantity})";
                string line = $"{itemName}   {qtyStr}";

                var lineSize = font.MeasureString("A");
                ProceduralUI.DrawTextSmooth(sb, font, line,
                    new Vector2(x + ingredientIconSz + 8, y + (ingredientIconSz - lineSize.Y) / 2),
                    statusColor);

                y += ingredientIconSz + 2;
            }
        }

        /// <summary>Draws an item icon from <see cref="ItemIconLoader"/> at the given rect, or a parchment-quad
        /// placeholder when the atlas has no entry for the item.</summary>
        private void DrawItemIcon(SpriteBatch sb, Texture2D pixel, Rectangle dest, uint itemId)
        {
            // A null loader, or a result that is not a Texture2D, falls through to the
            // placeholder.
            Texture2D tex = _iconLoader?.GetIcon(itemId) as Texture2D;
            if (tex != null)
            {
                sb.Draw(tex, dest, Color.White);
                return;
            }
            sb.Draw(pixel, dest, _theme.Palette.ParchmentDark);
            sb.Draw(pixel, new Rectangle(dest.X, dest.Y, dest.Width, 1), _theme.Palette.GoldDeep);
            sb.Draw(pixel, new Rectangle(dest.X, dest.Bottom - 1, dest.Width, 1), _theme.Palette.GoldDeep);
            sb.Draw(pixel, new Rectangle(dest.X, dest.Y, 1, dest.Height), _theme.Palette.GoldDeep);
            sb.Draw(pixel, new Rectangle(dest.Right - 1, dest.Y, 1, dest.Height), _theme.Palette.GoldDeep);
        }

        private static IEnumerable<string> WrapText(string text, SpriteFontBase font, int maxWidthPx)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            // Splits on single spaces only; runs of spaces give empty words, which keep the extra
            // spaces.
            string[] words = text.Split(' ');
            var line = new System.Text.StringBuilder();
            foreach (string word in words)
            {
                // A single word wider than the limit is still put on its own line, unsplit,
                // because a break happens only when the line already has text.
                string probe = line.Length == 0 ? word : line + " " + word;
                if (font.MeasureString(probe).X > maxWidthPx && line.Length > 0)
                {
                    yield return line.ToString();
                    line.Clear();
                    line.Append(word);
                }
                else
                {
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                }
            }
            if (line.Length > 0) yield return line.ToString();
        }

        private void DrawActionButton(SpriteBatch sb, Texture2D pixel, FontSystem fonts,
                                      Rectangle rect, string label, bool hovered, bool enabled)
        {
            // Both current callers pass enabled = true.
            ProceduralUI.ButtonState state = !enabled
                ? ProceduralUI.ButtonState.Disabled
                : hovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
            // The icon is picked by comparing the label, so renaming "CRAFT" changes the icon.
            ProceduralUI.DrawIconButton(sb, pixel, rect, _theme.Palette, state,
                label == "CRAFT" ? UiIcon.CraftBuild : UiIcon.Quest,
                label, fonts, fontSize: 16);
        }

        // ---- Lazy pagination plumbing --------------------------------------------------------------------------------

        private void ClampScroll()
        {
            // Clamp scroll into [0, maxScroll] where maxScroll is derived from the real remaining total — a
            // proper clamp (not just a one-sided >maxScroll guard) so that pre-pagination arrivals, category
            // switches, and filter toggles can never leave the user stranded above the newly-valid boundary.
            int countLoaded = RecipeCatalogCache.LoadedCountContiguous(_activeCategory);
            int totalRemaining = RecipeCatalogCache.GetTotal(_activeCategory);
            int effectiveRows  = Math.Max(countLoaded, 0);
            // The extra row matches the "Loading more…" placeholder that Draw places after the
            // last loaded row, so that row can be scrolled into view.
            if (countLoaded < totalRemaining) effectiveRows++;          // reserve a "Loading more…" row

            int list = GetListRect().Height;
            // With 16 loaded of a larger total, 17 rows * 34 = 578 - 264 = 314px max scroll. A
            // list shorter than the view clamps to 0.
            float maxScroll = Math.Max(0, effectiveRows * RowHeight - list);
            // Both bounds are applied because the total, the loaded count and the filter can all
            // change under the current offset.
            if (_scrollOffset < 0)         _scrollOffset = 0;
            if (_scrollOffset > maxScroll) _scrollOffset = maxScroll;
        }

        /// <summary>If the user scrolls to within one screen of the contiguous-loaded end of the current category,
        /// kicks off a request for the next page. Idempotent — <see cref="RecipeCatalogCache.AnyRequestInFlight"/>
        /// guards against firing overlapping requests if the scroll stays near the end for multiple frames, and
        /// <see cref="RecipeCatalogCache.IsPageLoaded"/> prevents re-requesting pages we already have (e.g. if the
        /// user scrolls up and back down).</summary>
        private void EnsurePagesRequested()
        {
            // If anything requested earlier in the call chain is still in flight, stay quiet until a response lands
            // so we don't fire multiple overlapping page requests for the same section of the list.
            if (RecipeCatalogCache.AnyRequestInFlight) return;

            Category cat = _activeCategory;
            int loaded = RecipeCatalogCache.LoadedCountContiguous(cat);
            int total  = RecipeCatalogCache.GetTotal(cat);

            // Case 1: the category was just selected and no page of it has come back yet.
            // Trigger a VERY FIRST request purely to learn the real total from the server response.
            if (loaded == 0 && total == 0 && !RecipeCatalogCache.HasResponded(cat))
            {
                // The page is marked before the handler runs, so it counts as requested even if
                // the handler throws.
                RecipeCatalogCache.MarkRequested(cat, 0);
                try { OnPageRequest?.Invoke(cat, 0); }
                catch (Exception ex) { LogFile.Error("[RecipeBook] OnPageRequest(0) threw: " + ex.Message); }
                return;
            }

            // Nothing loaded yet but a total is known; wait for page 0 instead of requesting a
            // later page.
            if (loaded == 0) return;

            // Case 2: response arrived and loaded < total — top up when the user scrolls near the tail.
            if (loaded >= total) return;

            int loadedPerPage = 8;
            // Pages hold 8 recipes, so 16 contiguous rows give index 2. This assumes every earlier
            // page arrived in full.
            int nextPageIndex = loaded / loadedPerPage;  // smallest page we don't have yet

            int listHeight = GetListRect().Height;
            // Starts fetching one page (8 rows) before the loaded end reaches the bottom of the
            // list. With 16 loaded and a 264px list: 16*34 - 264 - 8*34 = 8, so a scroll of 8px or
            // more asks for page 2. A negative threshold means the loaded rows don't fill the view
            // plus a page, so a request is made at once.
            int tailThreshold = (loaded * RowHeight) - listHeight - (RowHeight * loadedPerPage);
            bool nearEnd = tailThreshold < 0 || _scrollOffset >= tailThreshold;
            if (!nearEnd) return;
            if (RecipeCatalogCache.IsPageLoaded(cat, (ushort)nextPageIndex)) return;

            RecipeCatalogCache.MarkRequested(cat, (ushort)nextPageIndex);
            try { OnPageRequest?.Invoke(cat, (ushort)nextPageIndex); }
            catch (Exception ex) { LogFile.Error($"[RecipeBook] OnPageRequest({nextPageIndex}) threw: {ex.Message}"); }
        }

        // ---- Layout helpers -----------------------------------------------------------------------------------------

        private static Category[] AllCategories() => new[]
        {
            Category.Cure, Category.Food, Category.Comp, Category.PlusStone, Category.Meteor,
        };

        private static string CategoryShort(Category c) => c switch
        {
            Category.Cure      => "CURE",
            Category.Food      => "FOOD",
            Category.Comp      => "COMP",
            Category.PlusStone => "+STONE",
            Category.Meteor    => "METEOR",
            _                  => c.ToString(),
        };

        private Rectangle GetTitleRect() => new Rectangle(
            (int)_position.X, (int)_position.Y, WindowWidth, 30);

        private Rectangle GetCloseRect() => new Rectangle(
            (int)_position.X + WindowWidth - 34, (int)_position.Y + 6, 26, 22);

        private Rectangle GetCategoryRect(int index)
        {
            int n = AllCategories().Length;
            int x = (int)_position.X + Padding;
            // Tabs split the inner width evenly: (480 - 36) / 5 = 88px each. The integer remainder
            // is left empty at the right.
            int w = (WindowWidth - Padding * 2) / n;
            return new Rectangle(x + index * w, (int)_position.Y + CategoryHeight, w, CategoryHeight);
        }

        private Rectangle GetFilterCheckboxRect()
        {
            // Below the category row, full action-bar width, slimmer than RowHeight.
            int y = (int)_position.Y + CategoryHeight + CategoryHeight + 6;
            return new Rectangle((int)_position.X + Padding, y, WindowWidth - Padding * 2, FilterRowHeight);
        }

        private void DrawFilterCheckbox(SpriteBatch sb, Texture2D pixel, SpriteFontBase font)
        {
            Rectangle r = GetFilterCheckboxRect();

            // The checkmark strokes below use fixed offsets that fit this 18px size.
            int boxSz = 18;   // a 18px square checkbox
            int boxY  = r.Y + (r.Height - boxSz) / 2;
            Rectangle box = new Rectangle(r.X, boxY, boxSz, boxSz);

            // Box fill reflects current state and hover.
            sb.Draw(pixel, box, _showOnlyAvailable ? _theme.Palette.Gold
                            : _filterCheckboxHovered ? _theme.Palette.Highlight
                            : _theme.Palette.ParchmentDark);
            DrawBorder(sb, pixel, box, _theme.Palette.Gold);

            // Checkmark when enabled — built from a few small strokes that stay inside the
            // 18px box and avoid needing an atlas entry just for this.
            if (_showOnlyAvailable)
            {
                Color mark = _theme.Palette.RedLacquerLo;
                sb.Draw(pixel, new Rectangle(box.X + 4, box.Y + 9, 2, 5), mark);
                sb.Draw(pixel, new Rectangle(box.X + 5, box.Y + 11, 2, 4), mark);
                sb.Draw(pixel, new Rectangle(box.X + 6, box.Y + 10, 2, 4), mark);
                sb.Draw(pixel, new Rectangle(box.X + 8, box.Y + 8, 2, 4), mark);
                sb.Draw(pixel, new Rectangle(box.X + 10, box.Y + 6, 2, 4), mark);
                sb.Draw(pixel, new Rectangle(box.X + 12, box.Y + 4, 2, 4), mark);
            }

            // Label to the right — same centre row as the box.
            const string label = "Show only available recipes";
            var labelSize = font.MeasureString("A");
            ProceduralUI.DrawTextSmooth(sb, font, label,
                new Vector2(box.Right + 8, r.Y + (r.Height - labelSize.Y) / 2),
                _filterCheckboxHovered ? _theme.Palette.Gold : _theme.Palette.InkDark);
        }

        private Rectangle GetListRect()
        {
            // The filter checkbox row sits below the tabs; the list starts below it
            // and extends down to the detail panel top.
            int listY   = (int)_position.Y + CategoryHeight + CategoryHeight + 6 + FilterRowHeight + 6;
            int listBot = GetDetailRect().Y - 6;
            return new Rectangle((int)_position.X + Padding, listY, WindowWidth - Padding * 2, listBot - listY);
        }

        private Rectangle GetDetailRect()
        {
            // The 60px reserve holds the action buttons, which sit 9 + 38 = 47px above the bottom.
            int actionBarH = 60;
            int detailY    = (int)_position.Y + WindowHeight - actionBarH - DetailMinHeight;
            return new Rectangle((int)_position.X + Padding, detailY, WindowWidth - Padding * 2, DetailMinHeight);
        }

        private static void DrawBorder(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c, int thickness = 1)
        {
            sb.Draw(pixel, new Rectangle(r.X, r.Y, r.Width, thickness), c);
            sb.Draw(pixel, new Rectangle(r.X, r.Bottom - thickness, r.Width, thickness), c);
            sb.Draw(pixel, new Rectangle(r.X, r.Y, thickness, r.Height), c);
            sb.Draw(pixel, new Rectangle(r.Right - thickness, r.Y, thickness, r.Height), c);
        }

        private Rectangle GetActionButtonRect(int index)
        {
            // (480 - 36 - 6) / 2 = 219px per button, with a 6px gap between them.
            int buttonW = (WindowWidth - Padding * 2 - 6) / 2;    // 2 buttons side-by-side in the bottom action bar
            int actionY = (int)_position.Y + WindowHeight - ButtonHeight - 9;
            return new Rectangle((int)_position.X + Padding + index * (buttonW + 6), actionY, buttonW, ButtonHeight);
        }

        // ---- IUiSurface ------------------------------------------------------------

        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Extends 16px above the panel because the title cartouche is drawn half above the top
        /// edge.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X,  (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
        /// <summary>
        /// A 16px strip along the top edge, inset 8px on the left. The right 48px of width is left
        /// out of it.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
        /// <summary>
        /// Moves by a delta, unlike the Position setter, which sets an absolute location.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
