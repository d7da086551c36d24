/*
 * Runs a two-sided trade dialog: the local player's offer on the left, the partner's offer on the
 * right, each a 4x5 item grid with silver and CP totals, plus confirm, cancel and add-currency
 * buttons. Outside code opens it with Show, feeds partner changes through the
 * AddPartner/SetPartner methods, and receives the player's actions through the On* events. Each
 * frame the caller should run Update before Draw: Update advances the animation timers and works
 * out hover, drag and click state from mouse edges, and Draw renders from that cached state. Any
 * change to either offer clears both confirmations, and a 5-second countdown starts only once both
 * sides have confirmed. Drawing uses the theme when one is set and falls back to flat colored
 * rectangles otherwise.
 */
using System;
using System.Collections.Generic;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Content;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Trade window UI with countdown animation, shimmer effects, glow on confirm,
    /// open animation, 20-item grid per side (4x5).
    /// </summary>
    public class TradeWindow : IUiSurface
    {
        private readonly NetworkManager _networkManager;
        private readonly Inventory _inventory;

        private const int WindowWidth = 580;
        private const int WindowHeight = 480;
        private const int PanelWidth = 260;
        private const int PanelHeight = 360;
        private const int PanelMargin = 12;
        private const int PanelTopY = 55;
        private const int SlotsPerRow = 5;
        private const int SlotRows = 4;
        /// <summary>
        /// Equals SlotRows * SlotsPerRow, so the drawn grid and the item cap both hold 20 entries
        /// per side.
        /// </summary>
        private const int MaxTradeSlots = 20;
        private const int SlotSize = 43;
        /// <summary>
        /// The pitch equals SlotSize, so neighboring slots touch with no gap: five columns span 5 *
        /// 43 = 215 px, from offset 18 to 233 inside a 260 px panel.
        /// </summary>
        private const int SlotPitchX = 43;
        private const int SlotPitchY = 43;
        private const int IconDisplaySize = 40;
        private const int SlotStartX = 18;
        private const int SlotStartY = 30;
        private const int TitleBarHeight = 45;
        private const int ButtonWidth = 100;
        private const int ButtonHeight = 32;

        private const int CurrencyRowY = 230;
        private const int ButtonRowY = 310;

        private bool _isVisible;
        private Vector2 _position;
        private MouseState _previousMouseState;
        /// <summary>
        /// Set whenever Update handles a click and cleared only by ResetClickConsumedFlag, so it
        /// stays set until the caller clears it.
        /// </summary>
        private bool _clickConsumedThisFrame;

        private bool _isDragging;
        /// <summary>
        /// Cursor position relative to the window's top-left when the drag began, which keeps the
        /// grab point fixed under the cursor.
        /// </summary>
        private Vector2 _dragOffset;

        private uint _partnerUID;
        private string _partnerName = "";

        private readonly List<GameItem> _myItems = new List<GameItem>();
        private readonly List<GameItem> _partnerItems = new List<GameItem>();

        /// <summary>
        /// My silver and CP accumulate through AddMySilver/AddMyConquerPoints, while the partner
        /// values are replaced outright by the SetPartner methods.
        /// </summary>
        private uint _mySilver;
        private uint _myConquerPoints;
        private bool _myConfirmed;

        private uint _partnerSilver;
        private uint _partnerConquerPoints;
        private bool _partnerConfirmed;

        private int _myHoveredSlot = -1;
        private int _partnerHoveredSlot = -1;
        private GameItem? _tooltipItem;
        private Vector2 _tooltipPosition;

        private bool _confirmHovered;
        private bool _cancelHovered;
        private bool _addSilverHovered;
        private bool _addCPHovered;

        // Countdown state
        private bool _countdownActive;
        /// <summary>
        /// Seconds left, counting down from CountdownDuration while _countdownActive is set;
        /// DrawCountdown rounds it up for display.
        /// </summary>
        private float _countdownTimer;
        private const float CountdownDuration = 5f; // seconds

        // Animation state
        private float _openAnimation;
        /// <summary>
        /// Grows without bound while visible and drives the sine-based divider and countdown
        /// shimmer.
        /// </summary>
        private float _shimmerTime;
        /// <summary>
        /// Phase in radians for the CONFIRMED badge pulse; it advances only while either side is
        /// confirmed and drops to 0 otherwise.
        /// </summary>
        private float _confirmPulse;
        /// <summary>
        /// Eases toward 1 when both sides are confirmed and toward 0 otherwise; Draw skips the glow
        /// below 0.01.
        /// </summary>
        private float _glowIntensity;

        // Item icon loader + quality effects
        private ItemIconLoader? _iconLoader;
        /// <summary>
        /// Resolves a texture path to a texture or null; the icon loader calls it through lambdas
        /// that read this field at call time.
        /// </summary>
        private Func<string, Texture2D?>? _textureLoader;
        private QualityEffectLoader? _qualityEffectLoader;

        private Theme? _theme;
        public void SetTheme(Theme theme) => _theme = theme;

        public bool IsVisible => _isVisible;
        public Vector2 Position { get => _position; set => _position = value; }
        public bool ClickConsumedThisFrame => _clickConsumedThisFrame;

        /// <summary>
        /// Raised with the item UID; this class never raises it, so the caller is responsible for
        /// raising it.
        /// </summary>
        public event Action<uint>? OnAddItemToTrade;
        public event Action<uint>? OnAddSilverToTrade;
        public event Action<uint>? OnAddCPToTrade;
        public event Action? OnConfirmTrade;
        public event Action? OnCancelTrade;

        public TradeWindow(Inventory inventory, NetworkManager networkManager, Theme? theme = null)
        {
            _inventory = inventory;
            _networkManager = networkManager;
            _theme = theme;
            _position = new Vector2(100, 100);
        }

        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
        {
            // One loader is captured by the lambda below and shared by every icon texture request.
            var textureLoader = new TextureLoader(graphicsDevice);

            // Create a texture loader function that loads textures from the content system
            _textureLoader = path =>
            {
                try
                {
                    // Try the game content manager first
                    if (GameContentManager.IsInitialized)
                    {
                        string relPath = path;
                        if (path.Contains("Content"))
                        {
                            int contentIdx = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            relPath = path.Substring(contentIdx + "Content".Length).TrimStart('\\', '/');
                        }
                        relPath = relPath.Replace('\\', '/');

                        // A texture from the content manager is returned at once; otherwise the
                        // code falls through to the loose-file check.
                        var gcmTexture = textureLoader.LoadTextureFromContent(relPath, false);
                        if (gcmTexture != null)
                            return textureLoader.EnsurePremultiplied(gcmTexture, true)!;
                    }

                    // Fallback: try direct file path (loose file on disk)
                    if (ContentFile.Exists(path))
                    {
                        var directTexture = textureLoader.LoadTexture(path, false);
                        if (directTexture != null) return textureLoader.EnsurePremultiplied(directTexture, true)!;
                    }
                }
                catch (Exception ex)
                {
                    // Load failures are logged and end in null, so a bad icon becomes a
                    // placeholder in DrawSlotItem and does not throw.
                    LogFile.Write($"[TradeWindow] Failed to load texture: {path} - {ex.Message}");
                }
                return null;
            };

            // Initialize the real icon loader with ANI.INI support (same as Inventory)
            _iconLoader = new ItemIconLoader();

            // Priority: content manager config/ItemMinIcon.ini → content dir config/ItemMinIcon.ini
            string? iniContent = GameContentManager.ReadText("config/ItemMinIcon.ini");
            // Icon definitions come from the first source found, in this order:
            // config/ItemMinIcon.ini read through the content manager, the same file on disk under
            // contentRootPath, then the raw items folder.
            if (iniContent != null)
            {
                _iconLoader.InitializeWithAniContent(iniContent, contentRootPath,
                    path => _textureLoader?.Invoke(path));
            }
            else
            {
                string aniPath = System.IO.Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
                if (ContentFile.Exists(aniPath))
                {
                    _iconLoader.InitializeWithAni(aniPath, contentRootPath, path => _textureLoader?.Invoke(path));
                }
                else
                {
                    // Final fallback: raw .item files
                    string itemsPath = System.IO.Path.Combine(contentRootPath, "items");
                    _iconLoader.Initialize(itemsPath, path => _textureLoader?.Invoke(path));
                }
            }

            // Initialize quality effect loader
            _qualityEffectLoader = new QualityEffectLoader();
            // Until Initialize runs, both loaders are null, so slots show placeholder squares and
            // no quality effects update.
            _qualityEffectLoader.Initialize(graphicsDevice, contentRootPath);
        }

        /// <summary>
        /// Starts a fresh session: clears both offers, currency, confirmations, countdown and glow,
        /// and restarts the open animation from 0.
        /// </summary>
        public void Show(uint partnerUID, string partnerName)
        {
            _partnerUID = partnerUID;
            _partnerName = partnerName;
            _isVisible = true;
            _openAnimation = 0f;
            _myItems.Clear();
            _partnerItems.Clear();
            _mySilver = 0;
            _myConquerPoints = 0;
            _partnerSilver = 0;
            _partnerConquerPoints = 0;
            _myConfirmed = false;
            _partnerConfirmed = false;
            _countdownActive = false;
            _countdownTimer = 0f;
            _glowIntensity = 0f;
        }

        /// <summary>
        /// Leaves silver, CP and confirmation flags as they are; Show clears them on the next open.
        /// </summary>
        public void Close()
        {
            _isVisible = false;
            _myItems.Clear();
            _partnerItems.Clear();
            _countdownActive = false;
        }

        public void AddMyItem(GameItem item)
        {
            if (_myItems.Count < MaxTradeSlots && !_myConfirmed)
            {
                _myItems.Add(item);
            }
        }

        public void RemoveMyItem(uint itemUID)
        {
            // Removes every entry with that UID, and clears both confirmations even when nothing
            // matched.
            _myItems.RemoveAll(i => i.UID == itemUID);
            ResetConfirmations();
        }

        public void AddMySilver(uint amount)
        {
            _mySilver += amount;
        }

        public void AddMyConquerPoints(uint amount)
        {
            _myConquerPoints += amount;
        }

        public void AddPartnerItem(GameItem item)
        {
            // When the partner grid is full the item is dropped, yet confirmations are still
            // cleared.
            if (_partnerItems.Count < MaxTradeSlots)
            {
                _partnerItems.Add(item);
            }
            ResetConfirmations();
        }

        public void SetPartnerSilver(uint amount)
        {
            _partnerSilver = amount;
            ResetConfirmations();
        }

        public void SetPartnerConquerPoints(uint amount)
        {
            _partnerConquerPoints = amount;
            ResetConfirmations();
        }

        public void SetPartnerConfirmed()
        {
            _partnerConfirmed = true;
            CheckBothConfirmed();
        }

        public void CenterOnScreen(int screenWidth, int screenHeight)
        {
            // Example: on a 1280x720 screen the window goes to (350, 120).
            _position = new Vector2(
                (screenWidth - WindowWidth) / 2f,
                (screenHeight - WindowHeight) / 2f
            );
        }

        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            _position.X = MathHelper.Clamp(_position.X, 0, screenWidth - WindowWidth);
            _position.Y = MathHelper.Clamp(_position.Y, 0, screenHeight - WindowHeight);
        }

        public void ResetClickConsumedFlag() => _clickConsumedThisFrame = false;

        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            if (!_isVisible)
            {
                return;
            }

            // All rates below are per second, scaled by frame time.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Open animation
            if (_openAnimation < 1f)
            {
                // Rises at 4 per second, so the animation completes in 0.25 s; Draw shows content
                // from 0.3, about 0.075 s after Show.
                _openAnimation = MathHelper.Min(_openAnimation + dt * 4f, 1f);
            }

            // Shimmer time
            _shimmerTime += dt;

            // Confirm pulse
            if (_myConfirmed || _partnerConfirmed)
            {
                _confirmPulse += dt * 3f;
            }
            else
            {
                _confirmPulse = 0f;
            }

            // Glow intensity (increases when both confirmed)
            float targetGlow = (_myConfirmed && _partnerConfirmed) ? 1f : 0f;
            // Moves a dt*3 fraction of the way each frame; at 60 fps that is 5% of the remaining
            // gap, so the glow fades smoothly instead of snapping.
            _glowIntensity = MathHelper.Lerp(_glowIntensity, targetGlow, dt * 3f);

            // Countdown
            if (_countdownActive)
            {
                _countdownTimer -= dt;
                if (_countdownTimer <= 0f)
                {
                    _countdownActive = false;
                    // Countdown expired — no auto-complete, just stop the visual.
                }
            }

            // Update quality effects
            _qualityEffectLoader?.Update(dt);

            int mouseX = mouseState.X;
            int mouseY = mouseState.Y;
            int wx = (int)_position.X;
            int wy = (int)_position.Y;

            // Clicks are edge-triggered: pressed now and released last frame, so holding the
            // button does not fire again each frame.
            bool leftClicked = mouseState.LeftButton == ButtonState.Pressed &&
                              _previousMouseState.LeftButton == ButtonState.Released;
            bool rightClicked = mouseState.RightButton == ButtonState.Pressed &&
                               _previousMouseState.RightButton == ButtonState.Released;

            // Hover and tooltip state is cleared every frame before the early returns, so leaving
            // the window or dragging it removes any tooltip and button highlight.
            _myHoveredSlot = -1;
            _partnerHoveredSlot = -1;
            _tooltipItem = null;
            _confirmHovered = false;
            _cancelHovered = false;
            _addSilverHovered = false;
            _addCPHovered = false;

            // While dragging, the window follows the cursor and handles nothing else until the
            // button is released.
            if (_isDragging)
            {
                if (mouseState.LeftButton == ButtonState.Pressed)
                {
                    // Move the window pixel-perfect with the cursor — no drift while dragging
                    _position = new Vector2(mouseX - _dragOffset.X, mouseY - _dragOffset.Y);
                }
                else
                {
                    _isDragging = false;
                }
                // Every exit path stores the mouse state; a path that skipped this would compare
                // against a stale Released state and report a click each frame the button is held.
                _previousMouseState = mouseState;
                return;
            }

            // The cursor is tested against the window rectangle only, so the 16 px title band
            // above it (part of UiBounds) is not handled here.
            if (!IsMouseOver(mouseX, mouseY))
            {
                _previousMouseState = mouseState;
                return;
            }

            // Title bar (close button or drag)
            if (leftClicked && mouseY >= wy && mouseY < wy + TitleBarHeight && mouseX >= wx && mouseX < wx + WindowWidth)
            {
                // Matches the 20x20 box that DrawThemedClose draws at the same offsets; a press on
                // it cancels and does not start a drag.
                int closeX = wx + WindowWidth - 30;
                int closeY = wy + 12;
                if (mouseX >= closeX && mouseX <= closeX + 20 && mouseY >= closeY && mouseY <= closeY + 20)
                {
                    _clickConsumedThisFrame = true;
                    OnCancelTrade?.Invoke();
                    _previousMouseState = mouseState;
                    return;
                }

                // Start dragging
                _isDragging = true;
                // Example: window at (100,100) grabbed at (250,110) gives offset (150,10); moving
                // the cursor to (400,300) puts the window at (250,290).
                _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
                _clickConsumedThisFrame = true;
                _previousMouseState = mouseState;
                return;
            }

            // My panel slot hover
            Point myPos = GetMyPanelPosition(wx, wy);
            UpdateSlotHover(mouseX, mouseY, myPos.X, myPos.Y, ref _myHoveredSlot, _myItems);

            // Partner panel slot hover
            Point partnerPos = GetPartnerPanelPosition(wx, wy);
            UpdateSlotHover(mouseX, mouseY, partnerPos.X, partnerPos.Y, ref _partnerHoveredSlot, _partnerItems);

            // Tooltip
            if (_myHoveredSlot >= 0 && _myHoveredSlot < _myItems.Count)
            {
                _tooltipItem = _myItems[_myHoveredSlot];
                _tooltipPosition = new Vector2(mouseX + 16, mouseY);
            }
            else if (_partnerHoveredSlot >= 0 && _partnerHoveredSlot < _partnerItems.Count)
            {
                _tooltipItem = _partnerItems[_partnerHoveredSlot];
                _tooltipPosition = new Vector2(mouseX + 16, mouseY);
            }

            // Right-click to remove from my trade
            if (rightClicked && _myHoveredSlot >= 0 && _myHoveredSlot < _myItems.Count && !_myConfirmed)
            {
                GameItem _ = _myItems[_myHoveredSlot];
                _myItems.RemoveAt(_myHoveredSlot);
                _clickConsumedThisFrame = true;
                ResetConfirmations();
            }

            // Buttons
            Rectangle confirmRect = GetConfirmButtonRect(wx, wy);
            Rectangle cancelRect = GetCancelButtonRect(wx, wy);
            Rectangle addSilverRect = GetAddSilverButtonRect(wx, wy);
            Rectangle addCPRect = GetAddCPButtonRect(wx, wy);

            _confirmHovered = confirmRect.Contains(mouseX, mouseY);
            _cancelHovered = cancelRect.Contains(mouseX, mouseY);
            _addSilverHovered = addSilverRect.Contains(mouseX, mouseY);
            _addCPHovered = addCPRect.Contains(mouseX, mouseY);

            if (leftClicked)
            {
                if (_confirmHovered && !_myConfirmed)
                {
                    _myConfirmed = true;
                    _clickConsumedThisFrame = true;
                    OnConfirmTrade?.Invoke();
                    // Run after the event so the countdown starts at once if the partner had
                    // already confirmed.
                    CheckBothConfirmed();
                }
                else if (_cancelHovered)
                {
                    _clickConsumedThisFrame = true;
                    OnCancelTrade?.Invoke();
                }
                else if (_addSilverHovered && !_myConfirmed)
                {
                    _clickConsumedThisFrame = true;
                    // The event carries 0 as its argument.
                    OnAddSilverToTrade?.Invoke(0);
                }
                else if (_addCPHovered && !_myConfirmed)
                {
                    _clickConsumedThisFrame = true;
                    OnAddCPToTrade?.Invoke(0);
                }
            }

            _previousMouseState = mouseState;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible)
            {
                return;
            }

            // Titles, the close glyph and currency amounts use the game's Cinzel font system, and
            // smaller text uses the passed fontSystem.
            var cinzelFs = Game1.Instance.CinzelFontSystem;
            var titleFont = cinzelFs.GetFont(14f);
            var font = fontSystem.GetFont(10f);
            var smallFont = fontSystem.GetFont(9f);
            var largeFont = fontSystem.GetFont(16f);

            int wx = (int)_position.X;
            int wy = (int)_position.Y;

            // Open animation easing (result unused)
            EaseOutBack(_openAnimation);

            // Theme-driven window shell and close button; legacy drawing stays as fallback.
            if (_theme != null)
            {
                ProceduralUI.DrawPanel(
                    spriteBatch, pixel,
                    new Rectangle(wx, wy, WindowWidth, WindowHeight),
                    _theme.Palette, _theme.PanelEffect,
                    _theme.NoiseTexture, _theme.StainTexture);
                var titleRect = new Rectangle(wx + 200, wy - 16, 180, ButtonHeight);
                ProceduralUI.DrawCartouche(spriteBatch, pixel, titleRect, _theme.Palette,
                                           "TRADE", cinzelFs);
            }
            else
            {
                var bgColor = new Color(12, 18, 28, 240);
                spriteBatch.Draw(pixel, new Rectangle(wx, wy, WindowWidth, WindowHeight), bgColor);
                DrawBorder(spriteBatch, pixel, wx, wy, WindowWidth, WindowHeight, new Color(180, 155, 80), 2);
            }

            // Don't draw content until animation is mostly done
            if (_openAnimation < 0.3f) return;

            DrawThemedClose(spriteBatch, pixel, cinzelFs, wx, wy);

            // My panel
            Point myPos = GetMyPanelPosition(wx, wy);
            DrawTradePanel(spriteBatch, pixel, titleFont, font, smallFont, myPos.X, myPos.Y, "My Offer", _myItems, _myHoveredSlot, _mySilver, _myConquerPoints, _myConfirmed, true);

            // Partner panel
            Point partnerPos = GetPartnerPanelPosition(wx, wy);
            string partnerLabel = string.IsNullOrEmpty(_partnerName) ? "Their Offer" : _partnerName;
            DrawTradePanel(spriteBatch, pixel, titleFont, font, smallFont, partnerPos.X, partnerPos.Y, partnerLabel, _partnerItems, _partnerHoveredSlot, _partnerSilver, _partnerConquerPoints, _partnerConfirmed, false);

            // Center divider with shimmer
            int centerX = wx + PanelMargin + PanelWidth + 3;
            // Alpha swings between 0.2 and 0.8 with a period of about 3.1 s.
            float shimmer = (float)(0.5 + 0.3 * Math.Sin(_shimmerTime * 2.0));
            Color dividerColor = _theme != null
                ? new Color(_theme.Palette.Gold, shimmer)
                : (new Color(180, 160, 100) * shimmer);
            spriteBatch.Draw(pixel, new Rectangle(centerX, wy + PanelTopY, 2, PanelHeight), dividerColor);

            // Buttons
            DrawButtons(spriteBatch, pixel, titleFont, wx, wy);

            // Countdown overlay
            if (_countdownActive)
            {
                DrawCountdown(spriteBatch, pixel, largeFont, wx, wy);
            }

            // Glow effect when both confirmed
            if (_glowIntensity > 0.01f)
            {
                DrawConfirmedGlow(spriteBatch, pixel, wx, wy);
            }

            // Tooltip
            if (_tooltipItem != null)
            {
                // The tooltip is drawn last so that, with draws in call order, it sits over the
                // panels, and the viewport size is passed so it can stay on screen.
                var viewport = spriteBatch.GraphicsDevice.Viewport;
                ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, fontSystem, _tooltipItem,
                    _tooltipPosition, viewport.Width, viewport.Height, _iconLoader, _qualityEffectLoader);
            }
        }

        /// <summary>Theme-aware close "X": parchment button with an X glyph.</summary>
        private void DrawThemedClose(SpriteBatch spriteBatch, Texture2D pixel, FontSystem cinzelFs,
                                     int x, int y)
        {
            // Without a theme no close glyph is drawn, but Update still treats the same 20x20 box
            // as a close button.
            if (_theme == null) return;
            var pal = _theme.Palette;

            int closeX = x + WindowWidth - 30;
            int closeY = y + PanelMargin;
            var rect = new Rectangle(closeX, closeY, 20, 20);
            // Update stores the current mouse state as _previousMouseState at the end of the
            // frame, so this hover test uses the latest cursor position.
            bool hover = rect.Contains(_previousMouseState.X, _previousMouseState.Y);
            ProceduralUI.DrawButton(spriteBatch, pixel, rect, pal,
                                    hover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            var closeFont = cinzelFs.GetFont(13f);
            var closeSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(closeX + (20 - closeSize.X) / 2f, closeY + (20 - closeSize.Y) / 2f - 1f),
                pal.InkDark);
        }

        private void DrawWindowBackground(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, float scale)
        {
        }

        private void DrawTitleBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase titleFont, SpriteFontBase font, int x, int y)
        {
        }

        private void DrawTradePanel(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase titleFont, SpriteFontBase smallFont, SpriteFontBase tinyFont,
            int px, int py, string label, List<GameItem> items, int hoveredSlot, uint silver, uint conquerPoints, bool confirmed, bool isMyPanel)
        {
            if (_theme != null)
            {
                var themePalette = _theme.Palette;
                // Confirmed panels get a greener parchment: 30 is added to the green channel and
                // capped at 255, so G 240 becomes 255.
                Color panelTint = confirmed
                    ? new Color(themePalette.Parchment.R, (byte)Math.Min(255, themePalette.Parchment.G + 30), themePalette.Parchment.B)
                    : themePalette.Parchment;
                spriteBatch.Draw(pixel, new Rectangle(px, py, PanelWidth, PanelHeight), panelTint);
                Color border = confirmed ? new Color(80, 200, 80, 200) : themePalette.GoldDeep;
                DrawBorder(spriteBatch, pixel, px, py, PanelWidth, PanelHeight, border, 1);
            }
            else
            {
                // Legacy blue panel tint by confirm state.
                Color panelBg = confirmed
                    ? new Color(20, 35, 25, 200)
                    : new Color(15, 22, 35, 200);
                spriteBatch.Draw(pixel, new Rectangle(px, py, PanelWidth, PanelHeight), panelBg);
                DrawBorder(spriteBatch, pixel, px, py, PanelWidth, PanelHeight,
                    confirmed ? new Color(80, 180, 80, 180) : new Color(80, 75, 55, 150), 1);
            }

            // Panel title
            var pal = _theme?.Palette;
            Color titleColor = pal != null
                ? (confirmed ? new Color(130, 220, 130) : pal.Gold)
                : (confirmed ? new Color(130, 220, 130) : new Color(200, 185, 130));
            var labelSize = titleFont.MeasureString(label);
            float labelX = px + (PanelWidth - labelSize.X) / 2f;
            titleFont.DrawText(spriteBatch, label, new Vector2(labelX, py + 6), titleColor);

            // Confirmed badge
            if (confirmed)
            {
                string badge = "CONFIRMED";
                var badgeSize = tinyFont.MeasureString(badge);
                float badgeX = px + PanelWidth - badgeSize.X - 8;
                // Alpha runs between 0.4 and 1.0 as _confirmPulse advances at 3 radians per
                // second.
                float badgePulse = (float)(0.7 + 0.3 * Math.Sin(_confirmPulse));
                tinyFont.DrawText(spriteBatch, badge, new Vector2(badgeX, py + 10), new Color(80, 220, 80) * badgePulse);
            }

            // Slots (4x5 grid)
            int slotX0 = px + SlotStartX;
            int slotY0 = py + SlotStartY;

            // All 20 slot frames are drawn whether or not they hold an item; only the first
            // items.Count slots get contents.
            for (int slot = 0; slot < SlotRows * SlotsPerRow; slot++)
            {
                // Slot index to cell, row-major: slot 7 gives col 2, row 1, so it sits 86 px right
                // and 43 px down from the grid origin.
                int col = slot % SlotsPerRow;
                int row = slot / SlotsPerRow;
                int sx = slotX0 + col * SlotPitchX;
                int sy = slotY0 + row * SlotPitchY;
                Rectangle slotRect = new Rectangle(sx, sy, SlotSize, SlotSize);

                // Slot background — themed slot or panel-bg with border
                Color slotBg = new Color(8, 12, 20, 200);
                if (pal != null)
                {
                    ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, pal, _theme?.NoiseTexture);
                }
                else
                {
                    spriteBatch.Draw(pixel, slotRect, slotBg);
                    DrawBorder(spriteBatch, pixel, sx, sy, SlotSize, SlotSize, new Color(50, 45, 35, 150), 1);
                }

                // The hover tint is drawn only with a theme, and it goes before the item so the
                // icon stays on top.
                if (slot == hoveredSlot && pal != null)
                {
                    spriteBatch.Draw(pixel, slotRect, new Color(pal.Gold, 0.15f));
                }

                // Draw item if present
                if (slot < items.Count)
                {
                    DrawSlotItem(spriteBatch, pixel, smallFont, tinyFont, items[slot], sx, sy, slot == hoveredSlot);
                }
            }

            // Currency lines on panel below slots
            int currencyY = py + SlotStartY + 172 + PanelMargin;
            Color siColor = pal != null ? pal.InkDark : new Color(220, 220, 220);
            Color cpColor = pal != null ? pal.Gold : new Color(220, 180, 80);
            var currencyFont = Game1.Instance.CinzelFontSystem.GetFont(16f);
            DrawCurrencyLine(spriteBatch, pixel, smallFont, currencyFont, px + PanelMargin, currencyY,
                "Silver:", silver, siColor, UiIcon.Silver);
            DrawCurrencyLine(spriteBatch, pixel, smallFont, currencyFont, px + PanelMargin, currencyY + 24,
                "CPs:", conquerPoints, cpColor, UiIcon.Cps);
        }

        private void DrawSlotItem(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, SpriteFontBase tinyFont,
            GameItem item, int slotX, int slotY, bool hovered)
        {
            // Item icon inset inside the slot
            int iconX = slotX + 1;
            int iconY = slotY + 1;

            // Draw item icon
            Texture2D? icon = _iconLoader?.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
            if (icon != null)
            {
                Color iconColor = hovered ? Color.White : Color.White * 0.95f;
                spriteBatch.Draw(icon, new Rectangle(iconX, iconY, IconDisplaySize, IconDisplaySize), iconColor);
            }
            else
            {
                // Fallback: colored placeholder
                spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, IconDisplaySize, IconDisplaySize),
                    new Color(60, 80, 120) * 0.8f);
            }
            // Drawn over the whole slot rectangle, after the icon, so the plus badge appears on
            // top of it.
            ItemPlusBadgeRenderer.Draw(spriteBatch, new Rectangle(slotX, slotY, SlotSize, SlotSize), item.Plus);

            // Stack count
            if (item.StackSize > 1)
            {
                string stack = item.StackSize.ToString();
                var stackSize = tinyFont.MeasureString(stack);
                // The stack count is right- and bottom-aligned inside the slot, 2 px from the
                // right edge and 1 px from the bottom edge.
                tinyFont.DrawText(spriteBatch, stack, new Vector2(slotX + SlotSize - stackSize.X - 2, slotY + SlotSize - stackSize.Y - 1), Color.White);
            }

            // Bind indicator
            if (item.Bound)
            {
                tinyFont.DrawText(spriteBatch, "B", new Vector2(slotX + 2, slotY + SlotSize - 12), new Color(200, 80, 80));
            }
        }

        private void DrawCurrencyLine(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase labelFont, SpriteFontBase amountFont,
            int x, int y, string label, uint amount, Color color, UiIcon icon)
        {
            // Draw currency icon (Silver or CP)
            UiIcons.Draw(spriteBatch, icon,
                new Rectangle(x, y - 2, 22, 22));
            x += 26;

            labelFont.DrawText(spriteBatch, label, new Vector2(x, y + 2), new Color(160, 155, 140));

            // Positive amounts use group separators (e.g. 1234567 shows as "1,234,567" under a
            // comma culture) and the passed color, while zero is drawn in muted grey.
            string amountStr = amount > 0 ? amount.ToString("N0") : "0";
            var labelSize = labelFont.MeasureString(label);
            amountFont.DrawText(spriteBatch, amountStr, new Vector2(x + labelSize.X + 6, y), amount > 0 ? color : new Color(100, 95, 85));
        }

        private void DrawButtons(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y)
        {
            Rectangle addSilverRect = GetAddSilverButtonRect(x, y);
            DrawButton(spriteBatch, pixel, font, addSilverRect, "Add Silver", _addSilverHovered, _myConfirmed,
                new Color(180, 180, 200), UiIcon.Silver);

            Rectangle addCPRect = GetAddCPButtonRect(x, y);
            DrawButton(spriteBatch, pixel, font, addCPRect, "Add CPs", _addCPHovered, _myConfirmed,
                new Color(220, 180, 80), UiIcon.Cps);

            Rectangle confirmRect = GetConfirmButtonRect(x, y);
            // After confirming, the button shows "Confirmed" with hover off and is not drawn
            // disabled.
            if (_myConfirmed)
            {
                DrawButton(spriteBatch, pixel, font, confirmRect, "Confirmed", false, false,
                    new Color(80, 200, 80), UiIcon.Trade);
            }
            else
            {
                DrawButton(spriteBatch, pixel, font, confirmRect, "Confirm", _confirmHovered, false,
                    new Color(100, 200, 100), UiIcon.Trade);
            }

            Rectangle cancelRect = GetCancelButtonRect(x, y);
            DrawButton(spriteBatch, pixel, font, cancelRect, "Cancel", _cancelHovered, false,
                new Color(200, 100, 100));
        }

        private void DrawButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, Rectangle rect,
            string text, bool hovered, bool disabled, Color accentColor, UiIcon? icon = null)
        {
            if (_theme != null)
            {
                var pal = _theme.Palette;
                // The disabled state takes precedence over hover.
                var bstate = disabled ? ProceduralUI.ButtonState.Disabled
                    : hovered ? ProceduralUI.ButtonState.Hover
                    : ProceduralUI.ButtonState.Normal;

                var cinzelFs = Game1.Instance?.CinzelFontSystem;
                // A button given an icon, with the Cinzel fonts available, is drawn entirely by
                // DrawIconButton; the plain path below handles Cancel and the case without those
                // fonts.
                if (icon.HasValue && cinzelFs != null)
                {
                    ProceduralUI.DrawIconButton(spriteBatch, pixel, rect, pal, bstate, icon.Value,
                                                text, cinzelFs, 12);
                    return;
                }

                ProceduralUI.DrawButton(spriteBatch, pixel, rect, pal, bstate);
                // Falls back to the passed font if the game instance or its Cinzel fonts are
                // missing.
                var labelFont = cinzelFs?.GetFont(12f) ?? font;
                var textSize = labelFont.MeasureString(text);
                var labelColor = disabled ? new Color(pal.InkDark, 0.5f)
                              : hovered ? pal.Gold
                              : pal.InkDark;
                ProceduralUI.DrawTextSmooth(
                    spriteBatch, labelFont, text,
                    new Vector2(rect.X + (rect.Width - textSize.X) / 2f,
                                rect.Y + (rect.Height - textSize.Y) / 2f - 1f),
                    labelColor);
                return;
            }

            // Fallback drawing without a theme: each color is picked in the same order, disabled
            // first, then hovered.
            Color bgColor = disabled
                ? new Color(30, 30, 35, 200)
                : hovered
                    ? new Color(45, 55, 70, 220)
                    : new Color(25, 35, 50, 220);

            spriteBatch.Draw(pixel, rect, bgColor);

            Color borderColor = disabled
                ? new Color(50, 50, 55)
                : hovered
                    ? accentColor
                    : new Color(80, 75, 60);
            DrawBorder(spriteBatch, pixel, rect.X, rect.Y, rect.Width, rect.Height, borderColor, 1);

            Color textColor = disabled
                ? new Color(80, 80, 85)
                : hovered
                    ? accentColor
                    : Color.White * 0.9f;

            var fallbackSize = font.MeasureString(text);
            font.DrawText(spriteBatch, text, new Vector2(
                rect.X + (rect.Width - fallbackSize.X) / 2f,
                rect.Y + (rect.Height - fallbackSize.Y) / 2f),
                textColor);
        }

        private void DrawCountdown(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y)
        {
            // Semi-transparent overlay
            spriteBatch.Draw(pixel, new Rectangle(x + 4, y + PanelTopY, WindowWidth - 8, PanelHeight), new Color(0, 0, 0, 100));

            // Rounded up so the display never reads 0 while time remains: 4.2 s shows 5, and 0.1 s
            // shows 1.
            int seconds = (int)Math.Ceiling(_countdownTimer);
            string countdownText = $"Trade completes in {seconds}...";
            var countdownSize = font.MeasureString(countdownText);
            float cx = x + (WindowWidth - countdownSize.X) / 2f;
            float cy = y + PanelTopY + PanelHeight / 2f - countdownSize.Y / 2f;

            // Shimmer glow -- gold tint
            float shimmerAlpha = (float)(0.8 + 0.2 * Math.Sin(_shimmerTime * 5.0));
            font.DrawText(spriteBatch, countdownText, new Vector2(cx + 1, cy + 1), new Color(0, 0, 0, 200));
            font.DrawText(spriteBatch, countdownText, new Vector2(cx, cy), new Color(255, 220, 100) * shimmerAlpha);
        }

        private void DrawConfirmedGlow(SpriteBatch spriteBatch, Texture2D pixel, int x, int y)
        {
            // Outer glow border -- green pulse
            Color glowColor = new Color(60, 200, 60) * (_glowIntensity * 0.3f);
            for (int i = 0; i < 3; i++)
            {
                // Three 1 px rings, each one pixel further outside the window edge than the last.
                DrawBorder(spriteBatch, pixel, x - i, y - i, WindowWidth + i * 2, WindowHeight + i * 2, glowColor, 1);
            }
        }

        #region Helper Methods

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            // Half-open bounds: x from 100 up to but not including 680 for a window at x = 100.
            return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
        }

        /// <summary>
        /// Whether the given absolute screen point lies on the trader's own offer slot panel
        /// (left half), in which case Inventory drag-drop should be routed here instead of
        /// to a generic equipment slot.
        /// </summary>
        public bool IsOverMyPanel(int mouseX, int mouseY)
        {
            if (!_isVisible || _myConfirmed) return false;
            Point myPos = GetMyPanelPosition((int)_position.X, (int)_position.Y);
            return mouseX >= myPos.X && mouseX < myPos.X + PanelWidth &&
                   mouseY >= myPos.Y && mouseY < myPos.Y + PanelHeight;
        }

        private Point GetMyPanelPosition(int x, int y)
        {
            return new Point(x + PanelMargin, y + PanelTopY);
        }

        private Point GetPartnerPanelPosition(int x, int y)
        {
            // Example: for a window at x = 100 the partner panel starts at 100 + 12 + 260 + 8 =
            // 380, leaving the 8 px divider gap.
            return new Point(x + PanelMargin + PanelWidth + 8, y + PanelTopY);
        }

        private Rectangle GetConfirmButtonRect(int x, int y)
        {
            // Right of the window center
            return new Rectangle(x + 290 + 20, y + WindowHeight - 50, ButtonWidth, ButtonHeight);
        }

        private Rectangle GetCancelButtonRect(int x, int y)
        {
            // Left of the window center, mirrored to Confirm
            return new Rectangle(x + 290 - ButtonWidth - 20, y + WindowHeight - 50, ButtonWidth, ButtonHeight);
        }

        private Rectangle GetAddSilverButtonRect(int x, int y)
        {
            // Compact in the offer panel, below the currency rows.
            return new Rectangle(x + PanelMargin + 10, y + PanelTopY + SlotStartY + 172 + PanelTopY, 110, 26);
        }

        private Rectangle GetAddCPButtonRect(int x, int y)
        {
            return new Rectangle(x + PanelMargin + 130, y + PanelTopY + SlotStartY + 172 + PanelTopY, 110, 26);
        }

        private void UpdateSlotHover(int mx, int my, int panelX, int panelY, ref int hoveredSlot, List<GameItem> items)
        {
            int slotX0 = panelX + SlotStartX;
            int slotY0 = panelY + SlotStartY;

            // Stops at the first slot under the cursor and otherwise leaves hoveredSlot as it is,
            // so the caller must reset it to -1 first; the slot may be empty, and callers check it
            // against items.Count.
            for (int slot = 0; slot < SlotRows * SlotsPerRow; slot++)
            {
                int col = slot % SlotsPerRow;
                int row = slot / SlotsPerRow;
                int sx = slotX0 + col * SlotPitchX;
                int sy = slotY0 + row * SlotPitchY;

                if (mx >= sx && mx < sx + SlotSize && my >= sy && my < sy + SlotSize)
                {
                    hoveredSlot = row * SlotsPerRow + col;
                    return;
                }
            }
        }

        /// <summary>
        /// Also stops any running countdown, since the countdown only stands while both sides are
        /// confirmed.
        /// </summary>
        private void ResetConfirmations()
        {
            _myConfirmed = false;
            _partnerConfirmed = false;
            _countdownActive = false;
        }

        private void CheckBothConfirmed()
        {
            // The !_countdownActive check stops a repeat call from restarting the timer that is
            // already running.
            if (_myConfirmed && _partnerConfirmed && !_countdownActive)
            {
                _countdownActive = true;
                _countdownTimer = CountdownDuration;
            }
        }

        private static float EaseOutBack(float t)
        {
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            // Back easing curve: t = 0 gives 0 and t = 1 gives 1, passing above 1 just before the
            // end.
            return 1f + c3 * (float)Math.Pow(t - 1, 3) + c1 * (float)Math.Pow(t - 1, 2);
        }

        private static void DrawBorder(SpriteBatch sb, Texture2D pixel, int x, int y, int w, int h, Color color, int thickness)
        {
            // Draws four strips inside the w x h box (top, bottom, left, right); the corners are
            // drawn twice.
            sb.Draw(pixel, new Rectangle(x, y, w, thickness), color);
            sb.Draw(pixel, new Rectangle(x, y + h - thickness, w, thickness), color);
            sb.Draw(pixel, new Rectangle(x, y, thickness, h), color);
            sb.Draw(pixel, new Rectangle(x + w - thickness, y, thickness, h), color);
        }

        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Starts 16 px above the window to include the title cartouche that Draw places at y - 16.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16,
                                                       WindowWidth, 480 + 16);
        /// <summary>
        /// The drag handle is only that 16 px band above the window, inset 8 px on the left and 48
        /// px on the right: for width 580 it spans x + 8 to x + 532.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(
            ((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y,
            Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
        /// <summary>
        /// Shifts the window by the given delta; it does not clamp to the screen.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();

        #endregion
    }
}
