/*
 * Hosts a quest view and an achievement view inside one draggable journal window with two top
 * tabs, and forwards Update and Draw only to the active tab's view together with a content
 * rectangle it computes. It creates both views and re-raises their claim-animation and
 * daily-rewards events as its own. Open shows the window and asks each view for data only if it
 * has none. The window's position is the viewport centre plus an offset that IUiSurface.UiMove
 * adds to, and every hit rectangle is recomputed from that position on each call, so a drag moves
 * the tabs, close button and content together.
 */
using System;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Unified Quests window — two equal top tabs (Quests / Achievements).
    /// Each tab is a full-width panel that owns its own requests/responses.
    /// </summary>
    public class QuestsWindow : IUiSurface
    {
        /// <summary>
        /// Values 0 and 1 match the tab loop index that Update casts to Tab.
        /// </summary>
        public enum Tab : byte { Quests = 0, Achievements = 1 }

        private readonly Theme _theme;
        private readonly QuestsView _questsView;
        private readonly AchievementsView _achievementsView;

        /// <summary>
        /// Fixed window size. The window is centred in the viewport, and the drag offset is added
        /// on top.
        /// </summary>
        private const int WindowWidth = 720;
        private const int WindowHeight = 580;
        private const int Padding = 18;
        private const int TopTabHeight = 34;
        private const int TabCount = 2;

        private bool _isVisible;
        private Tab _activeTab = Tab.Quests;

        private bool _closeHovered;
        private MouseState _previousMouseState;
        /// <summary>
        /// Total drag displacement from the centred position, added up by UiMove.
        /// </summary>
        private Point _uiOffset;

        public bool IsVisible => _isVisible;

        /// <summary>IUiSurface placement helpers.</summary>
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// The whole window is the surface's bounds.
        /// </summary>
        Microsoft.Xna.Framework.Rectangle IUiSurface.UiBounds => GetWindowRect();
        /// <summary>
        /// Dragging is allowed from a 36-pixel strip along the top. It is 48 pixels narrower than
        /// the window, so it ends before the close button, which starts 32 pixels from the right
        /// edge.
        /// </summary>
        Microsoft.Xna.Framework.Rectangle IUiSurface.UiDragBounds => new Microsoft.Xna.Framework.Rectangle(GetWindowRect().X, GetWindowRect().Y, WindowWidth - 48, 36);
        void IUiSurface.UiMove(Microsoft.Xna.Framework.Point d) => _uiOffset += d;

        /// <summary>
        /// Always false while the window is hidden.
        /// </summary>
        public bool IsMouseOver(int mx, int my) => _isVisible && GetWindowRect().Contains(mx, my);

        public QuestsWindow(NetworkManager networkManager, Theme theme)
        {
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));
            // Both views share the window's network manager and theme.
            _questsView = new QuestsView(networkManager, theme);
            _achievementsView = new AchievementsView(networkManager, theme);
            // Bubble per-row claim animations up to the owner.
            _achievementsView.OnClaimAnimation += (pos, gold, cps) => OnClaimAnimation?.Invoke(pos, gold, cps);
            // Bubble the daily-rewards-chest-button click up to the owner.
            _questsView.OnDailyRewardsRequested += () => OnDailyRewardsRequested?.Invoke();
        }

        /// <summary>
        /// Re-raised with the same three arguments that the achievement view supplied.
        /// </summary>
        public event Action<Vector2, uint, uint>? OnClaimAnimation;

        /// <summary>
        /// Fires when the player clicks the chest icon in the Quests tab's
        /// top-right.
        /// </summary>
        public event Action? OnDailyRewardsRequested;

        /// <summary>
        /// Open the window on the requested tab. Both tabs request their data
        /// if they have none yet so the window isn't blank.
        /// </summary>
        public void Open(Tab tab)
        {
            _isVisible = true;
            _activeTab = tab;

            // Opening again while a view's first reply is still pending sends another query,
            // because QuestsView reports no data until ApplyResponse runs. Once a view has data,
            // reopening shows that data and sends no new request.
            if (!_questsView.HasData) _questsView.OpenAndRequest();
            if (!_achievementsView.HasData) _achievementsView.OpenAndRequest();
        }

        /// <summary>
        /// Only hides the window; the active tab and drag offset are kept for the next Open.
        /// </summary>
        public void Hide() => _isVisible = false;

        /// <summary>Shows or hides the window on its current tab.</summary>
        public bool Visible { get => _isVisible; set => _isVisible = value; }

        /// <summary>Switches to the achievements tab and asks the server for fresh achievements.</summary>
        public void RequestAchievements()
        {
            // Selects the tab and always sends a new request, whether or not data exists, without
            // changing visibility.
            _activeTab = Tab.Achievements;
            _achievementsView.OpenAndRequest();
        }

        /// <summary>Called when MSG_QUESTS arrives.</summary>
        public void ApplyQuestsResponse(MsgQuests.Response response) => _questsView.ApplyResponse(response);

        /// <summary>Called when MSG_ACHIEVEMENTS arrives.</summary>
        public void ApplyAchievementsResponse(MsgAchievements.Response response) => _achievementsView.ApplyResponse(response);

        public void Update(GameTime gameTime)
        {
            // A hidden window does no input work and does not update its saved mouse state.
            if (!_isVisible) return;

            MouseState mouse = Mouse.GetState();
            _closeHovered = GetCloseRect().Contains(mouse.X, mouse.Y);

            // Top tab clicks
            for (int i = 0; i < TabCount; i++)
            {
                // A top-tab click takes effect in the same frame, so the newly selected view is
                // the one updated below.
                if (GetTopTabRect(i).Contains(mouse.X, mouse.Y) &&
                    mouse.LeftButton == ButtonState.Pressed &&
                    _previousMouseState.LeftButton == ButtonState.Released)
                {
                    _activeTab = (Tab)i;
                }
            }

            // Closing saves the mouse state and returns before any view update, so the closing
            // click does not reach the content.
            if (_closeHovered && mouse.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released)
            {
                _isVisible = false;
                _previousMouseState = mouse;
                return;
            }

            // The content rectangle is computed here and handed to the active view; the inactive
            // view is neither updated nor drawn.
            Rectangle contentRect = GetContentRect();
            switch (_activeTab)
            {
                case Tab.Quests:
                    _questsView.Update(gameTime, contentRect);
                    break;
                case Tab.Achievements:
                    _achievementsView.Update(gameTime, contentRect);
                    break;
            }

            _previousMouseState = mouse;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, int viewportWidth, int viewportHeight)
        {
            if (!_isVisible) return;

            // Prefer the global Cinzel font system when available.
            FontSystem fonts = RenraDex.Game.Game1.Instance?.CinzelFontSystem ?? fontSystem;
            // Title, tab and close-button fonts in three sizes, taken from the preferred font
            // system.
            DynamicSpriteFont titleFont = fonts.GetFont(20);
            DynamicSpriteFont topTabFont = fonts.GetFont(14);
            DynamicSpriteFont closeFont = fonts.GetFont(13);

            Rectangle windowRect = GetWindowRect();

            // -- Scrim + parchment panel
            spriteBatch.Draw(pixel, new Rectangle(0, 0, viewportWidth, viewportHeight), new Color(0, 0, 0, 140));
            // The 140-alpha black scrim drawn just before this dims the whole viewport behind the
            // panel.
            ProceduralUI.DrawPanel(spriteBatch, pixel, windowRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture, opacity: 1f);

            // -- Cartouche title "JOURNAL" — straddles the panel's top edge so the
            // gold-framed slab reads as a floating header badge, not a regular
            // in-panel banner.
            int cartouheWidth = 220;
            // The cartouche is centred horizontally and raised by half its height, so it sits
            // across the panel's top edge; for a 720-wide window its left edge is 250 pixels in.
            int cartouheHeight = 36;
            var cartouheRect = new Rectangle(
                windowRect.X + (windowRect.Width - cartouheWidth) / 2,
                windowRect.Y - cartouheHeight / 2,
                cartouheWidth,
                cartouheHeight);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, cartouheRect, _theme.Palette, "JOURNAL", fonts);

            // -- Close X
            Rectangle closeRect = GetCloseRect();
            // The close button is drawn with the hover state found in Update, and the "X" is
            // centred inside it and nudged up by 1 pixel.
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette, _closeHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            Vector2 xSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(
                    closeRect.X + (closeRect.Width - xSize.X) / 2f,
                    closeRect.Y + (closeRect.Height - xSize.Y) / 2f - 1),
                _theme.Palette.InkDark);

            // -- Top tab bar
            string[] tabLabels = { "QUESTS", "ACHIEVEMENTS" };
            // The active tab gets the highlight fill and a 3-pixel gold underline. Inactive tabs
            // get a dimmed fill, a 1-pixel deep-gold rule and text at 70%.
            for (int i = 0; i < TabCount; i++)
            {
                Rectangle tabRect = GetTopTabRect(i);
                bool isActive = (int)_activeTab == i;
                spriteBatch.Draw(pixel, tabRect,
                    isActive ? _theme.Palette.Highlight : _theme.Palette.ParchmentDark * 0.6f);
                if (isActive)
                {
                    spriteBatch.Draw(pixel, new Rectangle(tabRect.X, tabRect.Bottom - 3, tabRect.Width, 3), _theme.Palette.Gold);
                }
                else
                {
                    spriteBatch.Draw(pixel, new Rectangle(tabRect.X, tabRect.Bottom - 1, tabRect.Width, 1), _theme.Palette.GoldDeep);
                }

                Vector2 textSize = topTabFont.MeasureString(tabLabels[i]);
                ProceduralUI.DrawTextSmooth(spriteBatch, topTabFont, tabLabels[i],
                    new Vector2(
                        tabRect.X + (tabRect.Width - textSize.X) / 2f,
                        tabRect.Y + (tabRect.Height - textSize.Y) / 2f - 1),
                    _theme.Palette.InkDark * (isActive ? 1f : 0.7f));
            }

            // -- Content area
            Rectangle contentRect = GetContentRect();
            switch (_activeTab)
            {
                case Tab.Quests:
                    // The views receive the caller's font system, not the one preferred above;
                    // each view makes the same Cinzel preference itself.
                    _questsView.Draw(spriteBatch, pixel, fontSystem, contentRect);
                    break;
                case Tab.Achievements:
                    _achievementsView.Draw(spriteBatch, pixel, fontSystem, contentRect);
                    break;
            }
        }

        // -------- helpers --------
        private Rectangle GetWindowRect()
        {
            // Without a game instance or graphics device, the window is centred on an assumed 1920
            // × 1080 viewport.
            int w = Game1.Instance?.GraphicsDevice?.Viewport.Width ?? 1920;
            int h = Game1.Instance?.GraphicsDevice?.Viewport.Height ?? 1080;
            // On 1920 × 1080 with no drag, the window's top-left is (600, 250).
            return new Rectangle((w - WindowWidth) / 2 + _uiOffset.X, (h - WindowHeight) / 2 + _uiOffset.Y, WindowWidth, WindowHeight);
        }
        private Rectangle GetCloseRect()
        {
            Rectangle windowRect = GetWindowRect();
            // The close button is 26 × 22, placed 32 pixels in from the right edge and 6 pixels
            // down from the top.
            return new Rectangle(windowRect.Right - 32, windowRect.Y + 6, 26, 22);
        }
        private Rectangle GetTopTabRect(int index)
        {
            Rectangle windowRect = GetWindowRect();
            int tabX = windowRect.X + Padding;
            // Each top tab gets half the padded width, (720 − 36) / 2 = 342, and the tab row
            // starts 54 pixels below the window top.
            int tabW = (windowRect.Width - (Padding * 2)) / TabCount;
            int tabY = windowRect.Y + Padding + 36;
            return new Rectangle(tabX + (index * tabW), tabY, tabW, TopTabHeight);
        }
        private Rectangle GetContentRect()
        {
            Rectangle windowRect = GetWindowRect();
            // Content starts 18 + 36 + 34 + 10 = 98 pixels below the window top and stops 18
            // pixels above its bottom, giving a 684 × 464 area for the active view.
            int contentY = windowRect.Y + Padding + 36 + TopTabHeight + 10;
            return new Rectangle(
                windowRect.X + Padding,
                contentY,
                windowRect.Width - (Padding * 2),
                windowRect.Bottom - contentY - Padding);
        }
    }
}
