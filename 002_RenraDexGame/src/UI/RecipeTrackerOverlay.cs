/*
 * Keeps one tracked recipe on screen as a draggable parchment panel that compares each
 * ingredient's required quantity with what the inventory holds, and gives each row a locate
 * button. Track or SetRecipe stores the recipe. IsActive, Update, Draw and the IUiSurface members
 * all depend on whether a recipe is stored, and Clear, SetOpen(false) and the close button drop
 * it. Update should run before Draw each frame: it polls the mouse, moves the panel, records which
 * button is hovered and raises OnLocateRequest, and Draw reads those hover fields. Draw and the
 * hit-test helpers compute row positions from the same constants, so a layout change has to be
 * made in both.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Client-side recipe tracker – parity with Metin2's quest tracker but for crafting.
    ///
    /// Shows the currently tracked recipe as a faithful ingredient checklist:
    ///   - Each row: item icon + name + (have/need) + a locate button
    ///   - Green ✓ when satisfied; otherwise an orange ○
    ///   - Recipe name with a parchment cartouche header
    ///   - Drag-to-move, X to clear
    ///   - Click locate → fires <see cref="OnLocateRequest"/> with the item id; caller
    ///     decides what to do.
    /// </summary>
    public class RecipeTrackerOverlay : IUiSurface
    {
        // ── State ────────────────────────────────────────────────────────
        private readonly Inventory _inventory;
        private readonly Theme _theme;
        private ItemIconLoader? _iconLoader;
        /// <summary>
        /// Null means nothing is tracked. Update, Draw, IsMouseOver and UiBounds check IsActive
        /// first, so their `_tracked!.Value` reads only run while a recipe is stored.
        /// </summary>
        private MsgRecipeCatalog.Recipe? _tracked;
        /// <summary>
        /// Top-left corner in screen pixels. Header drags in Update, UiMove and ResetPosition
        /// change it; tracking a new recipe or clearing the tracker leaves it as it is.
        /// </summary>
        private Vector2 _position = new(DefaultAnchorX, DefaultAnchorY);
        /// <summary>
        /// Set by a left press on the header band and held until the button is released; while it
        /// is set, the panel follows the mouse and locate clicks are ignored.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Cursor position minus the panel corner at the moment the drag began, so the panel keeps
        /// the same grab point instead of snapping its corner to the cursor.
        /// </summary>
        private Vector2 _dragOffset;

        // Interaction state for hover feedback.
        private int _hoveredLocateIndex = -1;
        private bool _closeHovered;
        /// <summary>
        /// Mouse state from the end of the previous Update, used to turn a held button into one
        /// press: a click counts only when the button is down now and was up last frame.
        /// </summary>
        private MouseState _previousMouseState;

        public bool IsActive => _tracked.HasValue;
        public MsgRecipeCatalog.Recipe? Tracked => _tracked;

        /// <summary>
        /// Fires when the user clicks the locate button next to an ingredient.
        /// The argument is the ingredient's item id; the handler should resolve a
        /// world position (minimap pin, target-the-item, etc) and act accordingly.
        /// </summary>
        public event Action<uint>? OnLocateRequest;

        // ── Layout ───────────────────────────────────────────────────────
        // Anchored top-LEFT by default because the action bar + minimap occupy
        // the right side of the screen.
        private const int DefaultAnchorX = 12;
        private const int DefaultAnchorY = 84;
        private const int PanelWidth = 360;
        private const int Padding = 12;
        private const int LineHeight = 30;
        private const int HeaderRowHeight = 34;   // title cartouche height
        private const int IconSize = 26;
        private const int LocateBtnSize = 22;

        /// <summary>
        /// Both dependencies are required and throw ArgumentNullException when null; the icon
        /// loader is optional and arrives later through SetIconLoader.
        /// </summary>
        public RecipeTrackerOverlay(Inventory inventory, Theme theme)
        {
            _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        }

        public void SetIconLoader(ItemIconLoader loader) => _iconLoader = loader;

        /// <summary>
        /// Replaces any recipe already tracked without resetting position or hover state, and the
        /// overlay becomes active at once.
        /// </summary>
        public void Track(MsgRecipeCatalog.Recipe recipe)
        {
            _tracked = recipe;
            LogFile.Write($"[RecipeTracker] Tracking '{recipe.Name}' ({recipe.Ingredients.Count} ingredients)");
        }
        public void Clear()
        {
            _tracked = null;
        }

        /// <summary>The scene's name for <see cref="Track"/>.</summary>
        public void SetRecipe(MsgRecipeCatalog.Recipe recipe) => Track(recipe);

        /// <summary>The overlay shows while a recipe is tracked; closing it stops tracking.</summary>
        public void SetOpen(bool open)
        {
            // Passing true changes nothing; the panel only appears once a recipe is supplied
            // through Track or SetRecipe.
            if (!open) Clear();
        }

        /// <summary>
        /// Hit-tests the whole panel, header and rows, with the same height Draw uses, so the area
        /// grows with the ingredient count.
        /// </summary>
        public bool IsMouseOver(int mx, int my)
        {
            if (!IsActive) return false;
            int h = ComputeHeight(_tracked!.Value);
            return mx >= _position.X && mx < _position.X + PanelWidth
                && my >= _position.Y && my < _position.Y + h;
        }

        public void ResetPosition()
        {
            _position = new Vector2(DefaultAnchorX, DefaultAnchorY);
        }

        // ── Update: drag + close + locate-button clicks ───────────────────
        public void Update(GameTime gameTime)
        {
            // Nothing is polled while no recipe is tracked.
            if (!IsActive) return;
            var mouse = Mouse.GetState();

            // Close [X] button.
            var closeRect = GetCloseRect();
            _closeHovered = closeRect.Contains(mouse.X, mouse.Y);

            // Drag: only the header band (excluding X button).
            var headerRect = new Rectangle((int)_position.X, (int)_position.Y, PanelWidth, HeaderRowHeight);
            // A drag starts only on the press edge; a button already held when the cursor enters
            // the header does not grab the panel.
            if (mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // The header band spans the full panel width, so the close button lies inside it
                // and is excluded here so that its click closes instead of dragging.
                if (headerRect.Contains(mouse.X, mouse.Y) && !_closeHovered)
                {
                    _isDragging = true;
                    _dragOffset = new Vector2(mouse.X - _position.X, mouse.Y - _position.Y);
                }
            }
            // Releasing the mouse ends the drag. The position is not clamped, so the panel can be
            // dragged partly or fully off screen.
            if (_isDragging)
            {
                if (mouse.LeftButton == ButtonState.Released) _isDragging = false;
                else _position = new Vector2(mouse.X - _dragOffset.X, mouse.Y - _dragOffset.Y);
            }

            // Locate buttons (per ingredient).
            _hoveredLocateIndex = -1;
            var recipe = _tracked!.Value;
            // The hover index was reset to -1 just above, and the loop stops at the first row
            // whose button contains the cursor.
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                var btn = GetLocateBtnRect(i);
                if (btn.Contains(mouse.X, mouse.Y))
                {
                    _hoveredLocateIndex = i;
                    // A press that starts a header drag has already set _isDragging earlier in
                    // this Update, so it cannot also count as a locate click.
                    if (mouse.LeftButton == ButtonState.Pressed &&
                        _previousMouseState.LeftButton == ButtonState.Released &&
                        !_isDragging)
                    {
                        uint itemId = recipe.Ingredients[i].ItemId;
                        LogFile.Write($"[RecipeTracker] Locate button clicked: ingredient {i}, itemId={itemId}");
                        // Handler exceptions are logged and swallowed, so the close check and the
                        // mouse-state update below still run.
                        try { OnLocateRequest?.Invoke(itemId); }
                        catch (Exception ex) { LogFile.Error("[RecipeTracker] OnLocateRequest threw: " + ex.Message); }
                    }
                    break;
                }
            }

            // Close button click.
            if (_closeHovered && mouse.LeftButton == ButtonState.Pressed
                && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // After this, the next Update and Draw return early; the only step left in this
                // frame is storing the mouse state.
                Clear();
            }

            // Stored last so that every edge test above compares against the previous frame's
            // state.
            _previousMouseState = mouse;
        }

        // ── Draw ──────────────────────────────────────────────────────────

        public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            if (!IsActive) return;
            var recipe = _tracked!.Value;
            // INK-on-PARCHMENT — the panel is cream parchment.
            var cinzel = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            var titleFont = cinzel.GetFont(17);
            var bodyFont = cinzel.GetFont(13);
            var labelFont = cinzel.GetFont(15);
            // Height is the 34-pixel header plus one 30-pixel caption row, 30 pixels per
            // ingredient and 16 pixels of bottom margin, so three ingredients give 34 + 120 + 16 =
            // 170.
            int height = ComputeHeight(recipe);
            var panel = new Rectangle((int)_position.X, (int)_position.Y, PanelWidth, height);

            // Parchment body + thin gold hairline border.
            sb.Draw(pixel, panel, _theme.Palette.ParchmentDark * 0.9f);
            DrawBorder(sb, pixel, panel, _theme.Palette.Gold, 1);

            // An unnamed recipe is titled by its result item id. A name longer than 28 characters
            // keeps its first 27 and gains an ellipsis, so a 40-character name is shown as 28
            // characters.
            string titleText = string.IsNullOrEmpty(recipe.Name) ? $"#{recipe.ResultItemId}" : recipe.Name;
            if (titleText.Length > 28) titleText = titleText[..27] + "…";
            // The cartouche is 38 pixels narrower than the panel, which leaves the right-hand
            // strip free for the close button drawn next.
            ProceduralUI.DrawCartouche(sb, pixel,
                new Rectangle(panel.X + 4, panel.Y, panel.Width - 38, HeaderRowHeight),
                _theme.Palette, titleText, cinzel, null, UiIcon.Craft, 1f);

            // Close [×] button
            var closeRect = GetCloseRect();
            sb.Draw(pixel, closeRect, _theme.Palette.ParchmentDark);
            DrawBorder(sb, pixel, closeRect, _theme.Palette.GoldDeep, 1);
            ProceduralUI.DrawTextSmooth(sb, titleFont, "×",
                new Vector2(closeRect.X + 6, closeRect.Y - 1),
                _closeHovered ? _theme.Palette.Gold : _theme.Palette.InkDark * 0.85f);

            // Section caption
            ProceduralUI.DrawTextSmooth(sb, bodyFont, "RECIPE TRACKER",
                new Vector2(panel.X + Padding, panel.Y + HeaderRowHeight + 5),
                _theme.Palette.Gold * 0.9f);

            // Ingredients list, top-to-bottom.
            int y = panel.Y + HeaderRowHeight + 6 + LineHeight;
            // Starts true and is cleared by any row that falls short, so a recipe with no
            // ingredients also gets the completion stripe.
            bool allSatisfied = true;
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                var ing = recipe.Ingredients[i];
                // Counts are read from the inventory again every frame, so the checklist follows
                // changes in the bag without any notification.
                int have = RecipeCatalogCache.CountInBag(_inventory, ing.ItemId);
                bool ok = have >= ing.Quantity;
                if (!ok) allSatisfied = false;

                // Icon
                var iconRect = new Rectangle(panel.X + Padding, y, IconSize, IconSize);
                DrawItemIcon(sb, pixel, iconRect, ing.ItemId);

                // Satisfaction badge
                string badgeGlyph = ok ? "✓" : "○";
                Color badgeColor = ok ? new Color(150, 230, 150) : new Color(220, 160, 110);
                ProceduralUI.DrawTextSmooth(sb, bodyFont, badgeGlyph,
                    new Vector2(iconRect.Right - 10, iconRect.Y - 4), badgeColor);

                // Item name + count
                string itemLabel = ItemTypeLoader.GetItemType(ing.ItemId)?.Name ?? $"Item #{ing.ItemId}";
                // Unknown item types fall back to a label like "Item #42", giving text such as
                // "Item #42 (3/5)".
                string countText = $"{itemLabel} ({have}/{ing.Quantity})";
                // Truncate to keep the locate button visible.
                float maxTextWidth = PanelWidth - Padding - IconSize - 8 - LocateBtnSize - Padding - 16;
                // The text budget is 360 - 12 - 26 - 8 - 22 - 12 - 16 = 264 pixels, the room
                // between the icon and the locate button.
                if (labelFont.MeasureString(countText).X > maxTextWidth)
                {
                    // Characters are dropped from the end until the text plus an ellipsis fits,
                    // but the text never goes below four characters, so a very narrow budget can
                    // still overflow.
                    while (countText.Length > 4 && labelFont.MeasureString(countText + "…").X > maxTextWidth)
                        countText = countText[..^1];
                    countText += "…";
                }

                // Centres the text vertically on the icon using the height of "A"; rows that are
                // not yet satisfied are drawn in a dimmer ink.
                ProceduralUI.DrawTextSmooth(sb, labelFont, countText,
                    new Vector2(iconRect.Right + 8, y + (IconSize - labelFont.MeasureString("A").Y) / 2f),
                    ok ? _theme.Palette.InkDark : _theme.Palette.InkDark * 0.78f);

                // Locate button.
                var locBtn = GetLocateBtnRect(i);
                // The hover state is the one recorded by Update for this row index.
                bool isHover = _hoveredLocateIndex == i;
                ProceduralUI.DrawButton(sb, pixel, locBtn, _theme.Palette, isHover ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal);
                UiIcons.Draw(sb, UiIcon.Search,
                    new Rectangle(locBtn.X + 2, locBtn.Y + 2, locBtn.Width - 4, locBtn.Height - 4));

                y += LineHeight;
            }

            // All-satisfied accent stripe along the bottom edge.
            if (allSatisfied)
            {
                // A 3-pixel gold stripe along the panel's bottom edge shows that every ingredient
                // count meets its quantity.
                sb.Draw(pixel,
                    new Rectangle(panel.X, panel.Bottom - 3, panel.Width, 3),
                    _theme.Palette.Gold);
            }
        }

        // ── Layout helpers ───────────────────────────────────────────────
        private static int ComputeHeight(MsgRecipeCatalog.Recipe r)
            => HeaderRowHeight + LineHeight * (r.Ingredients.Count + 1) + Padding + 4; // header + caption + rows + padding

        /// <summary>
        /// Placed 28 pixels in from the right edge and 6 down, reusing LocateBtnSize for a 22-pixel
        /// square; Update's hit test and Draw both use this rectangle.
        /// </summary>
        private Rectangle GetCloseRect() => new(
            (int)_position.X + PanelWidth - 28, (int)_position.Y + 6, LocateBtnSize, LocateBtnSize);

        /// <summary>
        /// Mirrors Draw's row layout: rows start 70 pixels below the panel top (34 + 6 + 30) and
        /// step by 30. The 22-pixel button is centred in the 26-pixel icon height with a 2-pixel
        /// offset and sits flush with the right padding at x + 326. If Draw's row math changes,
        /// this has to change with it.
        /// </summary>
        private Rectangle GetLocateBtnRect(int ingredientIndex)
        {
            int rowTop = (int)_position.Y + HeaderRowHeight + 6 + LineHeight + ingredientIndex * LineHeight;
            int x = (int)_position.X + PanelWidth - Padding - LocateBtnSize;
            int y = rowTop + (IconSize - LocateBtnSize) / 2;
            return new Rectangle(x, y, LocateBtnSize, LocateBtnSize);
        }

        // ── Drawing helpers ───────────────────────────────────────────────

        private void DrawItemIcon(SpriteBatch sb, Texture2D pixel, Rectangle dest, uint itemId)
        {
            if (_iconLoader != null)
            {
                // Anything GetIcon returns that is not a Texture2D, including null, falls through
                // to a bordered placeholder square.
                var tex2D = _iconLoader.GetIcon(itemId) as Texture2D;
                if (tex2D != null)
                {
                    sb.Draw(tex2D, dest, Color.White);
                    return;
                }
            }
            sb.Draw(pixel, dest, _theme.Palette.ParchmentDark);
            DrawBorder(sb, pixel, dest, _theme.Palette.GoldDeep, 1);
        }

        /// <summary>
        /// Draws four strips inside the rectangle, so the border takes space from the rectangle
        /// instead of enlarging it.
        /// </summary>
        private static void DrawBorder(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c, int thickness)
        {
            sb.Draw(pixel, new Rectangle(r.X, r.Y, r.Width, thickness), c);
            sb.Draw(pixel, new Rectangle(r.X, r.Bottom - thickness, r.Width, thickness), c);
            sb.Draw(pixel, new Rectangle(r.X, r.Y, thickness, r.Height), c);
            sb.Draw(pixel, new Rectangle(r.Right - thickness, r.Y, thickness, r.Height), c);
        }

        // ── UI language ──────────────────────────────────────────────────
        bool IUiSurface.UiVisible => IsActive;
        /// <summary>
        /// Reports zero height while inactive but keeps the current position.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new((int)_position.X, (int)_position.Y, PanelWidth, IsActive ? ComputeHeight(_tracked!.Value) : 0);
        /// <summary>
        /// No drag region is reported here; dragging is handled in Update over the header band.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => Rectangle.Empty;
        /// <summary>
        /// Shifts the stored position directly, and the next Draw and hit tests use the new value.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
