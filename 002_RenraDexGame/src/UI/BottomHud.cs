/*
 * Draws and drives the bottom game HUD: a menu strip with an HP/MP/stamina orb, an XP circle ring
 * around the orb, an experience bar with level-up fireworks, two rows of menu buttons, twelve
 * hotkey slots, and a resizable chat history with target, channel and input fields plus a chat
 * color settings panel. The host calls Initialize, or BeginInitialization and then
 * AdvanceInitialization until it returns true; after that it calls Update and Draw each frame, and
 * Dispose at the end. Update reads keyboard and mouse, edits the chat buffers, handles clicks and
 * advances animations, and Draw renders the state Update left. Layout is recomputed from the
 * viewport wherever it is needed, with _uiOffset shifting every part, so hit tests and drawing
 * must change together. Results leave the class through events and callback properties.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Chat;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using RenraDex.Game.Audio;
using RenraDex.Core.Content;

namespace RenraDex.Game.UI;

/// <summary>
/// Implements IUiSurface so the HUD as a whole can be hit-tested and dragged; its explicit
/// interface members are at the end of the class.
/// </summary>
public class BottomHud : IUiSurface
{
    /// <summary>
    /// Row labels for the color settings panel; index i here names the color held at
    /// _chatTypeColors[i], and both arrays have eight entries.
    /// </summary>
    private static readonly string[] ChatTypeNames = new string[] { "Talk", "Guild", "Team", "Whisper", "Clan", "Friend", "World", "Action" };

    /// <summary>
    /// One level-up rocket: it rises from Origin until Timer reaches BurstTime, then HasBurst flips
    /// and Particles holds the spark burst; UpdateFireworks drops the rocket once every particle
    /// has expired.
    /// </summary>
    private class Firework
    {
        public Vector2 Origin;
        /// <summary>
        /// Seconds since spawn; the rocket bursts when this reaches BurstTime, which
        /// SpawnLevelUpFireworks sets between 0.3 and 0.5 seconds.
        /// </summary>
        public float Timer;
        public float BurstTime;
        public bool HasBurst;
        public List<FireworkParticle> Particles = new List<FireworkParticle>();
        public Color BaseColor;
    }

    /// <summary>
    /// A spark kept by value in a list, so any change must be written back into its list slot, as
    /// UpdateFireworks does.
    /// </summary>
    private struct FireworkParticle
    {
        public Vector2 Pos;
        public Vector2 Vel;
        public Color Color;
        /// <summary>
        /// Life counts down in seconds from MaxLife; their ratio fades and shrinks the spark when
        /// it is drawn.
        /// </summary>
        public float Life;
        public float MaxLife;
        public float Size;
    }

    /// <summary>
    /// Sixteen swatches shown in the settings panel as two rows of eight; picking one copies its
    /// color into _chatTypeColors for the selected chat type.
    /// </summary>
    private static readonly Color[] ColorPalette = new Color[]
    {
        Color.White, Color.Red, Color.Orange, Color.Yellow, Color.LimeGreen,
        Color.Green, Color.Cyan, Color.Blue, Color.Purple, Color.Magenta,
        Color.Pink, new Color(255, 215, 0), new Color(200, 200, 200),
        new Color(150, 150, 150), new Color(100, 100, 100), new Color(50, 50, 50)
    };

    private readonly ChatManager _chatManager;
    private readonly Game1 _game;
    /// <summary>
    /// Chat line being typed; OnTextInput and PasteIntoChat stop adding characters at
    /// MaxChatLength.
    /// </summary>
    private readonly StringBuilder _chatInput = new StringBuilder();
    /// <summary>
    /// _chatActive and _chatTargetActive are the focus flags for the input line and the "To:"
    /// field; the click and Enter handlers set at most one of them.
    /// </summary>
    private bool _chatActive;
    private bool _caretVisible = true;
    /// <summary>
    /// The caret toggles each time this timer passes CaretBlinkRate seconds, and focus changes
    /// restart it visible.
    /// </summary>
    private float _caretBlinkTimer;
    private const float CaretBlinkRate = 0.5f;
    private const int MaxChatLength = 255;
    private bool _chatTargetActive;
    /// <summary>
    /// Recipient name for the next message, kept to 16 characters when typed or pasted; blank means
    /// the message goes out with no target.
    /// </summary>
    private string _chatTarget = string.Empty;
    private const int ChatTargetWidth = 80;

    /// <summary>
    /// Key and mouse states from the previous Update; comparing against them turns held keys and
    /// buttons into single presses, so they are stored only at the very end of Update.
    /// </summary>
    private KeyboardState _previousKeyState;
    private MouseState _previousMouseState;

    private int _mouseX;
    private int _mouseY;

    /// <summary>
    /// GetHudHeight falls back to LegacyHudHeight when the menu texture is absent; every HUD layout
    /// position derives from that height.
    /// </summary>
    private const int LegacyHudHeight = 100;
    private const int HudHeight = 100;

    private const int ChatInputHeight = 22;
    private const int ChatInputWidth = 350;

    private const int ButtonWidth = 50;
    private const int ButtonHeight = 20;
    private const int ButtonSpacing = 2;

    private const int OrbSize = 80;

    private const int HotkeySlotSize = 36;
    private const int MinChatHistoryLines = 3;
    private const int MaxChatHistoryLines = 15;
    private const int ChatHistoryWidth = 500;
    private const int ChatLineHeight = 20;
    /// <summary>
    /// Number of visible chat rows, 20 pixels each, changed by dragging the resize handle and
    /// clamped to the range 3 to 15.
    /// </summary>
    private int _chatHistoryLines = 5;

    /// <summary>
    /// Number of messages scrolled back from the newest; 0 shows the latest, and OnMessageAdded
    /// resets it to 0.
    /// </summary>
    private int _chatScrollOffset;

    /// <summary>
    /// The resize drag remembers the mouse Y and row count at press, so each frame recomputes the
    /// row count from the total drag rather than adding per-frame deltas.
    /// </summary>
    private bool _isDraggingChatResize;
    private int _dragStartY;
    private int _dragStartLines;
    private const int ResizeHandleHeight = 6;

    private bool _showChatSettings;
    private const int ChatSettingsWidth = 320;
    private const int ChatSettingsHeight = 340;
    /// <summary>
    /// Offset added to the centered settings window when it is dragged through ChatSettingsSurface.
    /// </summary>
    private Point _chatWindowOffset;
    /// <summary>
    /// Settings window rectangle: centered on the viewport, raised 50 pixels, then moved by
    /// _chatWindowOffset. Example: a 1920 by 1080 viewport with no offset gives X 800 and Y 320.
    /// </summary>
    private Rectangle ChatSettingsBounds => new Rectangle(
        (_game.GraphicsDevice.Viewport.Width - ChatSettingsWidth) / 2 + _chatWindowOffset.X,
        (_game.GraphicsDevice.Viewport.Height - ChatSettingsHeight) / 2 - 50 + _chatWindowOffset.Y,
        ChatSettingsWidth, ChatSettingsHeight);
    /// <summary>
    /// Created on first access and cached in _chatSurface. The lambdas report visibility from
    /// _showChatSettings and bounds from ChatSettingsBounds, add drag deltas to _chatWindowOffset,
    /// and give the 26-pixel title strip minus its right 30 pixels, where the close button sits, as
    /// the drag area.
    /// </summary>
    public IUiSurface ChatSettingsSurface => _chatSurface ?? (_chatSurface = new UiSurfaceBinding(
        () => _showChatSettings,
        () => ChatSettingsBounds,
        d => _chatWindowOffset += d,
        () => new Rectangle(ChatSettingsBounds.X, ChatSettingsBounds.Y, ChatSettingsWidth - 30, 26)));
    private IUiSurface _chatSurface;
    /// <summary>
    /// Row of the chat type whose color is being edited, or -1 when no palette is open.
    /// </summary>
    private int _selectedColorIndex = -1;

    /// <summary>
    /// Per-chat-type colors in ChatTypeNames order, filled with defaults in the constructor and
    /// then overwritten from chat_colors.json when that file loads.
    /// </summary>
    private readonly Color[] _chatTypeColors;
    private const string ChatConfigFileName = "chat_colors.json";

    /// <summary>True while the chat line or its "To:" field takes the typed text.</summary>
    public bool IsChatActive => _chatActive || _chatTargetActive;

    /// <summary>
    /// Given the message and the recipient; returning true means it handled the send, and the chat
    /// line is cleared without ChatManager.SendMessage being called.
    /// </summary>
    public Func<string, string, bool> OnCompanionMessageSend { get; set; }
    public event Action<RenraDex.Core.Models.Skills.LearnedSpell> OnXpSkillActivated;

    /// <summary>
    /// Offered every typed message before any send; returning true consumes it as a client command
    /// and clears the line.
    /// </summary>
    public Func<string, bool> OnClientCommand { get; set; }

    private readonly List<Firework> _fireworks = new List<Firework>();

    private const int ExpBarWidth = 400;
    private const int ExpBarHeight = 14;
    private const int XpCircleBarWidth = 200;
    private const int XpCircleBarHeight = 6;
    /// <summary>
    /// _currentBarFill is the real experience fraction; _displayedBarFill chases it over time so
    /// the bar slides instead of jumping.
    /// </summary>
    private float _currentBarFill;
    private float _displayedBarFill;
    private byte _lastLevel;
    /// <summary>
    /// Last seen level and experience; UpdateExpBar compares against them to start the gain glow
    /// and the level-up fireworks.
    /// </summary>
    private ulong _lastExperience;
    private bool _isMouseOverExpBar;
    private float _experienceShineTime;
    /// <summary>
    /// Seconds of remaining gain glow, set to 0.6 on an experience increase and passed to the bar
    /// as a fraction falling from 1 to 0.
    /// </summary>
    private float _expGainGlowTimer;
    /// <summary>
    /// XP circle count, where 100 fills the ring; _xpCircleDisplayed is the animated fill from 0 to
    /// 1.
    /// </summary>
    private int _xpCircles;
    private float _xpCircleDisplayed;
    /// <summary>
    /// _xpStarActive lights the ring; the glow timer drives pulses while it is on, and the flash
    /// timer counts down a short pale blend after a circle gain or a star activation.
    /// </summary>
    private bool _xpStarActive;
    private float _xpStarGlowTimer;
    private float _xpStarFlashTimer;
    private bool _isMouseOverXpBar;
    private bool _xpSkillPopupVisible;
    /// <summary>
    /// XP skills offered in the popup, held by reference as given to SetXpSkillOptions.
    /// </summary>
    private List<RenraDex.Core.Models.Skills.LearnedSpell> _xpSkillOptions = new();
    /// <summary>
    /// Index of the popup icon under the mouse, or -1 when the pointer is over no icon.
    /// </summary>
    private int _xpSkillHovered = -1;
    private const int XpSkillIconSize = 48;
    private const int XpSkillIconGap = 8;
    private const int XpSkillReelPad = 8;
    /// <summary>
    /// The XP ring is a band from radius 43 to 46 pixels around the HP orb center.
    /// </summary>
    private const int XpRingRadius = 46;
    private const int XpRingThickness = 3;
    private static readonly ThemePalette DefaultExperiencePalette = new ThemePalette();
    /// <summary>
    /// Shared random source for firework timing, spark angles, speeds, lifetimes and sizes.
    /// </summary>
    private static readonly Random _expRandom = new Random();

    private bool _isMouseOverHpOrb;
    private HPBarRenderer _hpBarRenderer;
    private float _staminaPercent;
    private Texture2D _staminaFullTexture;
    private Texture2D _staminaEmptyTexture;

    /// <summary>
    /// Which part of the orb the cursor is on; it picks the content of the orb tooltip.
    /// </summary>
    private enum OrbHoverZone { None, HP, MP, Stamina }
    private OrbHoverZone _orbHoverZone = OrbHoverZone.None;

    private RenraDex.Core.Models.Entities.Player _player;

    /// <summary>
    /// Fonts fetched from the last FontSystem passed to Draw; they are refreshed only when a
    /// different system arrives.
    /// </summary>
    private FontStashSharp.SpriteFontBase _cachedFont12;
    private FontStashSharp.SpriteFontBase _cachedSmallFont10;
    private FontStashSharp.SpriteFontBase _cachedChatFont14;
    private FontStashSharp.SpriteFontBase _cachedCinzelFont14;
    private FontStashSharp.SpriteFontBase _cachedChatBoxFont16;
    private FontStashSharp.FontSystem _lastFontSystem;

    private const int MenuBarWidth = 750;
    private const int MenuBarHeight = 120;
    private const int MaxHudContentWidth = 2000;
    private Texture2D _menuTexture;
    private Texture2D _menuLeftTexture;
    private Texture2D _menuRightTexture;
    private Texture2D _menuLeftConnector;
    private Texture2D _menuRightConnector;
    private Texture2D _menuButtonTexture;
    private Texture2D _buttonSmallTexture;
    private Texture2D _chatInputTexture;
    private Texture2D _chatTargetTexture;
    private Texture2D _hotkeyTexture;

    /// <summary>
    /// Sizes used when the matching textures loaded; ButtonWidth, ButtonHeight, ChatInputWidth and
    /// ChatInputHeight are the sizes for the pixel-drawn versions.
    /// </summary>
    private const int NewButtonWidth = 100;
    private const int NewButtonHeight = 29;
    private const int NewChatInputWidth = 350;
    private const int NewChatInputHeight = 32;

    public const int HotkeySlotCount = 12;
    /// <summary>
    /// The two button rows line up by column: both use the same start X and spacing, so entry i of
    /// each row sits in the same column.
    /// </summary>
    private readonly string[] _topRowButtons = new string[] { "Status", "Items", "Friend", "Capture", "Group" };
    private readonly string[] _bottomRowButtons = new string[] { "Quest", "Trade", "Team", "Options", "Message" };
    private readonly string[] _hotkeyLabels = new string[] { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12" };
    /// <summary>
    /// Contents of the twelve F-key slots; null means an empty slot.
    /// </summary>
    private readonly HotkeySlotContent[] _hotkeySlots = new HotkeySlotContent[HotkeySlotCount];
    private SkillIconLoader _skillIconLoader;
    private ItemIconLoader _itemIconLoader;
    private Inventory _inventory;
    private string _hoveredButton;
    private bool _showPKModeMenu;
    private int _pkModeMenuX;
    private int _pkModeMenuY;
    /// <summary>
    /// Per-slot caches so skill abbreviations and item count strings are rebuilt only when the name
    /// or count changes; counts start at -1 so the first draw builds the text.
    /// </summary>
    private readonly string[] _cachedSkillAbbr = new string[HotkeySlotCount];
    private readonly string[] _cachedSkillAbbrName = new string[HotkeySlotCount];
    private readonly string[] _cachedItemCountText = new string[HotkeySlotCount];
    private readonly int[] _cachedItemCountValue = Enumerable.Repeat(-1, HotkeySlotCount).ToArray();
    /// <summary>
    /// Wrapped chat lines ready to draw, rebuilt only when the chat version, scroll offset or row
    /// count differs from the values cached beside them.
    /// </summary>
    private readonly List<(string Text, Color TextColor)> _cachedChatVisualLines = new List<(string, Color)>();
    private int _cachedChatVersion = -1;
    private int _cachedChatScrollOffset = -1;
    private int _cachedChatHistoryLines = -1;
    /// <summary>
    /// Hotkey drag state: slot and content at press, press point, current pointer, and whether
    /// movement has passed the 4-pixel drag threshold.
    /// </summary>
    private int _hotkeyPressedSlot = -1;
    private HotkeySlotContent _hotkeyPressedContent;
    private Point _hotkeyPressPosition;
    private Point _hotkeyDragPosition;
    private bool _hotkeyDragging;

    /// <summary>
    /// Asynchronous loader set by BeginInitialization and cleared when AdvanceInitialization
    /// finishes or DisposeInitialization runs.
    /// </summary>
    private HudTexturePreparation _hudPreparation;
    private bool _hudInitialized;
    /// <summary>
    /// _hudDisposed is set by DisposeInitialization and stops every initialization path from doing
    /// more work.
    /// </summary>
    private bool _hudDisposed;
    /// <summary>
    /// Offset from dragging the whole HUD; it is added to X and to the effective screen height, so
    /// all HUD parts move together.
    /// </summary>
    private Point _uiOffset;

    private RenraDex.Core.Models.Entities.PKMode _currentPKMode = RenraDex.Core.Models.Entities.PKMode.Capture;
    /// <summary>
    /// Modes offered in the PK menu, in the order they stack upward from the button; PKModeNames
    /// gives the label for the same index.
    /// </summary>
    private static readonly RenraDex.Core.Models.Entities.PKMode[] AvailablePKModes = new RenraDex.Core.Models.Entities.PKMode[]
    {
        RenraDex.Core.Models.Entities.PKMode.Peace,
        RenraDex.Core.Models.Entities.PKMode.Capture,
        RenraDex.Core.Models.Entities.PKMode.Team,
        RenraDex.Core.Models.Entities.PKMode.PK,
        RenraDex.Core.Models.Entities.PKMode.Guild
    };
    private static readonly string[] PKModeNames = new string[] { "Peace", "Capture", "Team", "PK", "Guild" };

    public event Action<string> OnButtonClicked;
    public event Action<RenraDex.Core.Models.Entities.PKMode> OnPKModeChanged;
    public event Action OnDebugLevelUp;

    /// <summary>
    /// Subscribes to new chat messages so the view jumps back to the newest line, sets the default
    /// type colors, and lets a saved color file replace them.
    /// </summary>
    public BottomHud(Game1 game, ChatManager chatManager)
    {
        _game = game;
        _chatManager = chatManager;
        _chatManager.MessageAdded += OnMessageAdded;
        _chatTypeColors = new Color[]
        {
            Color.White, new Color(255, 165, 0), Color.LimeGreen, Color.Purple,
            new Color(255, 215, 0), Color.Cyan, Color.Yellow, new Color(200, 200, 200)
        };
        LoadChatColors();
    }

    public void SetPKMode(RenraDex.Core.Models.Entities.PKMode mode) => _currentPKMode = mode;

    /// <summary>
    /// Button label for the current mode; any mode outside the listed cases shows as PK.
    /// </summary>
    private static string GetPKModeName(RenraDex.Core.Models.Entities.PKMode mode) => mode switch
    {
        RenraDex.Core.Models.Entities.PKMode.Peace => "Peace",
        RenraDex.Core.Models.Entities.PKMode.Capture => "Capture",
        RenraDex.Core.Models.Entities.PKMode.Team => "Team",
        RenraDex.Core.Models.Entities.PKMode.PK => "PK",
        RenraDex.Core.Models.Entities.PKMode.Guild => "Guild",
        RenraDex.Core.Models.Entities.PKMode.Revenge => "Revenge",
        RenraDex.Core.Models.Entities.PKMode.Jiang => "Jiang",
        RenraDex.Core.Models.Entities.PKMode.CS => "CS",
        RenraDex.Core.Models.Entities.PKMode.Union => "Union",
        _ => "PK"
    };

    /// <summary>
    /// HUD height follows the menu texture once it has loaded, otherwise 100 pixels.
    /// </summary>
    private int GetHudHeight() => _menuTexture?.Height ?? LegacyHudHeight;
    public bool HideChat { get; set; }

    public Texture2D HotkeyTexture => _hotkeyTexture;
    public void SetSkillIconLoader(SkillIconLoader loader) => _skillIconLoader = loader;
    public void SetItemIconLoader(ItemIconLoader loader) => _itemIconLoader = loader;
    public void SetInventory(Inventory inventory) => _inventory = inventory;
    /// <summary>
    /// Out-of-range slots are ignored; a null spell empties the slot.
    /// </summary>
    public void AssignHotkeySkill(int slot, LearnedSpell spell)
    {
        if (slot < 0 || slot >= HotkeySlotCount) return;
        _hotkeySlots[slot] = spell != null ? HotkeySlotContent.FromSkill(spell) : null;
    }

    public LearnedSpell GetHotkeySkill(int slot)
    {
        // Null for out-of-range or empty slots.
        if (slot < 0 || slot >= HotkeySlotCount) return null;
        return _hotkeySlots[slot]?.Skill;
    }

    /// <summary>
    /// Stores a new item entry on each call; the slot is not checked against the inventory here,
    /// and drawing greys it when none is owned.
    /// </summary>
    public void AssignHotkeyItem(int slot, uint uid, uint itemID, ItemColor color)
    {
        if (slot < 0 || slot >= HotkeySlotCount) return;
        _hotkeySlots[slot] = HotkeySlotContent.FromItem(uid, itemID, color);
    }

    public HotkeySlotContent GetHotkeySlot(int slot)
    {
        if (slot < 0 || slot >= HotkeySlotCount) return null;
        return _hotkeySlots[slot];
    }

    /// <summary>
    /// Uses the current viewport; the private overload lets HandleHotkeyPointer lay out against its
    /// own screen size.
    /// </summary>
    public Rectangle GetHotkeySlotBounds(int slot)
    {
        return GetHotkeySlotBounds(slot, _game.GraphicsDevice.Viewport.Width, _game.GraphicsDevice.Viewport.Height);
    }

    /// <summary>
    /// Mirrors the placement in Draw: slots start 110 pixels right of the visible HUD left edge and
    /// step 38 pixels, 36 plus a 2-pixel gap. Example: a 1920-wide viewport with no offset puts
    /// slot 3 at X 224; at 2560 wide the visible HUD is capped to 2000 and starts at X 280, so slot
    /// 3 sits at X 504.
    /// </summary>
    private Rectangle GetHotkeySlotBounds(int slot, int screenWidth, int screenHeight)
    {
        if (slot < 0 || slot >= HotkeySlotCount) return Rectangle.Empty;
        // Adding the Y offset anchors the HUD at the bottom of a screen shifted by the drag
        // offset, the same way every other layout method does.
        screenHeight += _uiOffset.Y;
        var hudY = screenHeight - GetHudHeight();
        // Content width is capped at MaxHudContentWidth and centered, so very wide screens get
        // empty side margins.
        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var startX = visibleHudX + 80 + 30;
        // The hotkey row sits 60 pixels below the HUD top, as Draw places it.
        var y = hudY + 60;
        return new Rectangle(startX + slot * (HotkeySlotSize + 2), y, HotkeySlotSize, HotkeySlotSize);
    }

    /// <summary>
    /// Null is stored as an empty string, which DrawChatTarget shows as the grey To: placeholder.
    /// </summary>
    public string ChatTarget
    {
        get => _chatTarget;
        set => _chatTarget = value ?? string.Empty;
    }

    /// <summary>
    /// Snaps the bars to the new player's values with no animation, glow or fireworks; a null
    /// player gives level 0 and an empty bar.
    /// </summary>
    public void SetPlayer(RenraDex.Core.Models.Entities.Player player)
    {
        _player = player;
        _lastLevel = player?.Level ?? 0;
        _lastExperience = player?.Experience ?? 0;
        _currentBarFill = ExperienceProgress.Fraction(player?.Experience ?? 0, player?.ExpRequired ?? 0);
        _displayedBarFill = _currentBarFill;
        _expGainGlowTimer = 0f;
    }

    /// <summary>
    /// A rise in circles from a non-negative old count flashes the ring for 0.3 seconds. Dropping
    /// below 100 while the star is active turns the star off and closes the skill popup.
    /// </summary>
    public void OnXPCircleUpdate(int circles, int oldCircles)
    {
        _xpCircles = circles;
        if (circles > oldCircles && oldCircles >= 0)
            _xpStarFlashTimer = 0.3f;
        if (circles < 100 && _xpStarActive)
        {
            _xpStarActive = false;
            _xpSkillPopupVisible = false;
        }
    }

    public void OnXPStarModeChanged(bool active)
    {
        // While the ring is full, a request to deactivate is ignored, so the star stays lit until
        // OnXPCircleUpdate sees the count fall below 100.
        if (!active && _xpCircles >= 100) return;
        var wasActive = _xpStarActive;
        _xpStarActive = active;
        // Only a real transition acts: switching on restarts the glow and sets a 0.5-second flash,
        // which also lets UpdateXpCircleBar open the popup; switching off hides the popup.
        if (active && !wasActive)
        {
            _xpStarGlowTimer = 0f;
            _xpStarFlashTimer = 0.5f;
        }
        else if (!active && wasActive)
        {
            _xpSkillPopupVisible = false;
        }
    }

    public void SetXpSkillOptions(List<RenraDex.Core.Models.Skills.LearnedSpell> xpSkills)
    {
        _xpSkillOptions = xpSkills;
    }

    /// <summary>
    /// Union of every HUD area that should take the pointer: the bottom strip, the chat history
    /// with its resize handle, the experience bar, the XP circle strip, the skill popup and the
    /// settings window. The layout values repeat those in Update and Draw.
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        var screenW = _game.GraphicsDevice.Viewport.Width;
        var screenH = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var hudY = screenH - GetHudHeight();
        var visibleHudWidth = Math.Min(screenW, MaxHudContentWidth);
        var visibleHudX = (screenW - visibleHudWidth) / 2 + _uiOffset.X;

        if (mouseY >= hudY && mouseY < screenH && mouseX >= visibleHudX && mouseX < visibleHudX + visibleHudWidth)
            return true;

        // Chat history spans _chatHistoryLines rows of 20 pixels plus a 5-pixel gap and the
        // 6-pixel handle above the HUD top. Example: 5 rows reach 111 pixels above it.
        var chatX = visibleHudX + 5;
        var chatH = _chatHistoryLines * 20;
        var chatY = hudY - chatH - 5 - 6;
        if (mouseX >= chatX && mouseX <= chatX + ChatHistoryWidth && mouseY >= chatY && mouseY <= hudY)
            return true;

        var expBarX = (screenW - ExpBarWidth) / 2 + _uiOffset.X;
        var expBarY = screenH - GetHudHeight() - ExpBarHeight - 2;
        var expBarW = ExpBarWidth;
        if (mouseX >= expBarX && mouseX <= expBarX + expBarW && mouseY >= expBarY && mouseY <= expBarY + ExpBarHeight)
            return true;

        // A 200 by 6 strip centered above the experience bar with a 6-pixel gap;
        // GetXpSkillPopupRect uses the same top as its base.
        var xpCircleX = (screenW - XpCircleBarWidth) / 2 + _uiOffset.X;
        var xpCircleY = screenH - GetHudHeight() - ExpBarHeight - 6 - XpCircleBarHeight;
        if (mouseX >= xpCircleX && mouseX <= xpCircleX + XpCircleBarWidth && mouseY >= xpCircleY && mouseY <= xpCircleY + XpCircleBarHeight)
            return true;

        if (_xpSkillPopupVisible && _xpSkillOptions.Count > 0)
        {
            var popupRect = GetXpSkillPopupRect(screenW, screenH);
            if (mouseX >= popupRect.X && mouseX <= popupRect.X + popupRect.Width &&
                mouseY >= popupRect.Y && mouseY <= popupRect.Y + popupRect.Height)
            {
                return true;
            }
        }

        if (_showChatSettings)
        {
            var chatSettingsX = ChatSettingsBounds.X;
            var chatSettingsY = ChatSettingsBounds.Y;
            if (mouseX >= chatSettingsX && mouseX <= chatSettingsX + ChatSettingsWidth &&
                mouseY >= chatSettingsY && mouseY <= chatSettingsY + ChatSettingsHeight)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Synchronous setup: hooks text input and loads the HP bar renderer and all menu textures from
    /// the Content folder beside the executable. It runs once, does nothing after disposal, and
    /// throws if BeginInitialization already started the asynchronous path, which also creates the
    /// renderer and hooks text input.
    /// </summary>
    public void Initialize()
    {
        if (_hudDisposed || _hudInitialized)
        {
            return;
        }

        if (_hudPreparation != null)
        {
            throw new InvalidOperationException("HUD asynchronous initialization is already pending.");
        }

        _game.Window.TextInput += OnTextInput;
        _hpBarRenderer = new HPBarRenderer(_game.GraphicsDevice);
        string contentPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
        _hpBarRenderer.LoadContent(contentPath);
        LoadMenuTextures(contentPath);
        _hudInitialized = true;
    }

    /// <summary>
    /// Loads each HUD texture from Content/Interface and logs its size; when the loader returns
    /// null, the field stays null and the matching widget is drawn with pixels instead.
    /// </summary>
    private void LoadMenuTextures(string contentPath)
    {
        string interfacePath = Path.Combine(contentPath, "Interface");
        TextureLoader textureLoader = new TextureLoader(_game.GraphicsDevice);
        string menuPath = Path.Combine(interfacePath, "Menu.png");
        _menuTexture = textureLoader.LoadTexturePremultiplied(menuPath);
        if (_menuTexture != null) LogFile.Write($"[BottomHud] Loaded Menu texture: {_menuTexture.Width}x{_menuTexture.Height}");
        string leftPath = Path.Combine(interfacePath, "MenuLeft.png");
        _menuLeftTexture = textureLoader.LoadTexturePremultiplied(leftPath);
        if (_menuLeftTexture != null) LogFile.Write($"[BottomHud] Loaded MenuLeft texture: {_menuLeftTexture.Width}x{_menuLeftTexture.Height}");
        string rightPath = Path.Combine(interfacePath, "MenuRight.png");
        _menuRightTexture = textureLoader.LoadTexturePremultiplied(rightPath);
        if (_menuRightTexture != null) LogFile.Write($"[BottomHud] Loaded MenuRight texture: {_menuRightTexture.Width}x{_menuRightTexture.Height}");
        string leftConnectorPath = Path.Combine(interfacePath, "MenuLeftSideConnector.png");
        _menuLeftConnector = textureLoader.LoadTexturePremultiplied(leftConnectorPath);
        if (_menuLeftConnector != null) LogFile.Write($"[BottomHud] Loaded MenuLeftSideConnector texture: {_menuLeftConnector.Width}x{_menuLeftConnector.Height}");
        string rightConnectorPath = Path.Combine(interfacePath, "MenuRightSideConnector.png");
        _menuRightConnector = textureLoader.LoadTexturePremultiplied(rightConnectorPath);
        if (_menuRightConnector != null) LogFile.Write($"[BottomHud] Loaded MenuRightSideConnector texture: {_menuRightConnector.Width}x{_menuRightConnector.Height}");
        string buttonPath = Path.Combine(interfacePath, "MenuButton.png");
        _menuButtonTexture = textureLoader.LoadTexturePremultiplied(buttonPath);
        if (_menuButtonTexture != null) LogFile.Write($"[BottomHud] Loaded MenuButton texture: {_menuButtonTexture.Width}x{_menuButtonTexture.Height}");
        string buttonSmallPath = Path.Combine(interfacePath, "ButtonSmall.png");
        _buttonSmallTexture = textureLoader.LoadTexturePremultiplied(buttonSmallPath);
        if (_buttonSmallTexture != null) LogFile.Write($"[BottomHud] Loaded ButtonSmall texture: {_buttonSmallTexture.Width}x{_buttonSmallTexture.Height}");
        string chatInputPath = Path.Combine(interfacePath, "chatInput.png");
        _chatInputTexture = textureLoader.LoadTexturePremultiplied(chatInputPath);
        if (_chatInputTexture != null) LogFile.Write($"[BottomHud] Loaded chatInput texture: {_chatInputTexture.Width}x{_chatInputTexture.Height}");
        string chatTargetPath = Path.Combine(interfacePath, "chatTarget.png");
        _chatTargetTexture = textureLoader.LoadTexturePremultiplied(chatTargetPath);
        if (_chatTargetTexture != null) LogFile.Write($"[BottomHud] Loaded chatTarget texture: {_chatTargetTexture.Width}x{_chatTargetTexture.Height}");
        string staminaFullPath = Path.Combine(interfacePath, "StaminaFull.png");
        _staminaFullTexture = textureLoader.LoadTexturePremultiplied(staminaFullPath);
        if (_staminaFullTexture != null) LogFile.Write($"[BottomHud] Loaded StaminaFull texture: {_staminaFullTexture.Width}x{_staminaFullTexture.Height}");
        string staminaEmptyPath = Path.Combine(interfacePath, "StaminaEmpty.png");
        _staminaEmptyTexture = textureLoader.LoadTexturePremultiplied(staminaEmptyPath);
        if (_staminaEmptyTexture != null) LogFile.Write($"[BottomHud] Loaded StaminaEmpty texture: {_staminaEmptyTexture.Width}x{_staminaEmptyTexture.Height}");
        string hotkeyPath = Path.Combine(interfacePath, "HotKey.png"); _hotkeyTexture = textureLoader.LoadTexturePremultiplied(hotkeyPath); if (_hotkeyTexture != null) LogFile.Write($"[BottomHud] Loaded HotKey texture: {_hotkeyTexture.Width}x{_hotkeyTexture.Height}");
    }

    /// <summary>
    /// Marks the HUD disposed and frees its textures, then unhooks text input and chat messages and
    /// disposes the HP bar renderer; initialization calls do nothing after this.
    /// </summary>
    public void Dispose()
    {
        DisposeInitialization();
        if (_game?.Window != null)
        {
            _game.Window.TextInput -= OnTextInput;
        }
        if (_chatManager != null)
        {
            _chatManager.MessageAdded -= OnMessageAdded;
        }
        _hpBarRenderer?.Dispose();
    }

    /// <summary>
    /// A new message returns the history view to the newest line.
    /// </summary>
    private void OnMessageAdded()
    {
        _chatScrollOffset = 0;
    }

    /// <summary>
    /// Receives typed characters from the game window. The To: field takes priority over the chat
    /// line, backspace deletes the last character, other control characters are dropped, and input
    /// stops at 16 characters for the target and 255 for the message.
    /// </summary>
    private void OnTextInput(object sender, TextInputEventArgs e)
    {
        if (HideChat)
            return;
        var character = e.Character;

        if (_chatTargetActive)
        {
            if (character == '\b')
            {
                if (_chatTarget.Length > 0)
                    _chatTarget = _chatTarget.Substring(0, _chatTarget.Length - 1);
                return;
            }

            if (char.IsControl(character))
                return;

            if (_chatTarget.Length < 16)
                _chatTarget += character;
            return;
        }

        if (!_chatActive)
            return;

        if (character == '\b')
        {
            if (_chatInput.Length > 0)
                _chatInput.Remove(_chatInput.Length - 1, 1);
            return;
        }

        if (char.IsControl(character))
            return;

        if (_chatInput.Length < MaxChatLength)
            _chatInput.Append(character);
    }

    private void PasteIntoChat()
    {
        // Reads the clipboard through TextCopy; a read failure is logged and nothing is pasted.
        string clipboardText;
        try { clipboardText = TextCopy.ClipboardService.GetText(); }
        catch (Exception ex) { LogFile.Write("[BottomHud] Clipboard read failed: " + ex.Message); return; }
        if (string.IsNullOrEmpty(clipboardText)) return;

        // Strips control characters, so pasted line breaks vanish and the lines run together, then
        // appends only as much as fits the focused field. Example: with 250 of 255 characters
        // typed, a 20-character paste adds its first 5.
        var cleanText = new string(clipboardText.Where(c => !char.IsControl(c)).ToArray());
        if (cleanText.Length == 0) return;

        if (_chatTargetActive)
        {
            var remaining = 16 - _chatTarget.Length;
            if (remaining > 0)
            {
                _chatTarget += cleanText.Substring(0, Math.Min(cleanText.Length, remaining));
            }
        }
        else if (_chatActive)
        {
            var remaining = MaxChatLength - _chatInput.Length;
            if (remaining > 0)
            {
                _chatInput.Append(cleanText.Substring(0, Math.Min(cleanText.Length, remaining)));
            }
        }
    }

    /// <summary>
    /// Per-frame input and animation step. Order matters: chat keys are handled first, then hover
    /// and clicks on HUD widgets, wheel scrolling, the bars and the orb, and last the stored
    /// previous key and mouse states that make every edge test here see a single press.
    /// </summary>
    public void Update(GameTime gameTime, KeyboardState keyState, MouseState mouseState)
    {
        var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _caretBlinkTimer += deltaTime;
        if (_caretBlinkTimer >= CaretBlinkRate)
        {
            _caretBlinkTimer = 0f;
            _caretVisible = !_caretVisible;
        }

        // Hiding chat drops focus and the unsent text, so hidden chat never takes keystrokes.
        if (HideChat)
        {
            if (_chatActive || _chatTargetActive)
            {
                _chatInput.Clear();
                _chatActive = false;
                _chatTargetActive = false;
            }
        }
        else if (_chatActive || _chatTargetActive)
        {
            var ctrlDown = keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl);
            // Ctrl+V pastes on the frame V goes down, once per press.
            if (ctrlDown && keyState.IsKeyDown(Keys.V) && !_previousKeyState.IsKeyDown(Keys.V))
            {
                PasteIntoChat();
            }
        }

        // Enter steps through focus: from the To: field it moves to the chat line, from no focus
        // it opens the chat line, and from the chat line it sends any text and closes the line,
        // even when the text was empty.
        if (!HideChat && keyState.IsKeyDown(Keys.Enter) && !_previousKeyState.IsKeyDown(Keys.Enter))
        {
            if (_chatTargetActive)
            {
                _chatTargetActive = false;
                _chatActive = true;
                _caretVisible = true;
                _caretBlinkTimer = 0f;
            }
            else if (!_chatActive)
            {
                _chatActive = true;
                _caretVisible = true;
                _caretBlinkTimer = 0f;
            }
            else
            {
                if (_chatInput.Length > 0)
                {
                    var message = _chatInput.ToString();
                    // /level, in any letter case, raises the local player level by one and runs
                    // the level-up effects instead of sending; the line is cleared even without a
                    // player.
                    if (message.Equals("/level", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_player != null)
                        {
                            _player.Level++;
                            SoundManager.Instance.PlayLevelUp();
                            OnLevelUp();
                            OnDebugLevelUp?.Invoke();
                        }
                        _chatInput.Clear();
                    }
                    else if (OnClientCommand != null && OnClientCommand(message))
                    {
                        _chatInput.Clear();
                    }
                    else
                    {
                        // A blank target means no recipient. With a recipient, the companion
                        // handler gets the first try, and anything it declines goes to ChatManager
                        // with the same target.
                        string companionTarget = string.IsNullOrWhiteSpace(_chatTarget) ? null : _chatTarget;
                        if (companionTarget != null && OnCompanionMessageSend != null && OnCompanionMessageSend(message, companionTarget))
                        {
                            _chatInput.Clear();
                        }
                        else
                        {
                            _chatManager.SendMessage(message, companionTarget);
                            _chatInput.Clear();
                        }
                    }
                }
                _chatActive = false;
            }
        }

        // Escape leaves both fields and discards the typed message; the target name is kept for
        // the next message.
        if ((_chatActive || _chatTargetActive) && keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
        {
            _chatInput.Clear();
            _chatActive = false;
            _chatTargetActive = false;
        }

        // Tab cycles the chat channel forward and Shift+Tab backward, only while the chat line has
        // focus.
        if (_chatActive && keyState.IsKeyDown(Keys.Tab) && !_previousKeyState.IsKeyDown(Keys.Tab))
        {
            if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift))
            {
                _chatManager.CyclePreviousChannel();
            }
            else
            {
                _chatManager.CycleChannel();
            }
        }

        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var hudY = screenHeight - GetHudHeight();
        // Top of the resize handle: the history rows, the 5-pixel gap and the 6-pixel handle above
        // the HUD top, matching the handle DrawChatHistory draws.
        var chatY = hudY - (_chatHistoryLines * 20) - 5 - ResizeHandleHeight;
        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var chatX = visibleHudX + 5;

        _hoveredButton = null;
        // Button geometry matches HandleMouseClick and Draw: with the button texture, five
        // 100-pixel buttons and four 2-pixel gaps take 508 pixels, right-aligned 10 pixels from
        // the HUD edge, and the two 29-pixel rows are centered vertically. Example: a 100-pixel
        // HUD puts the top row 20 pixels below its top and the bottom row at 51.
        var buttonWidth = _menuButtonTexture != null ? NewButtonWidth : ButtonWidth;
        var buttonHeight = _menuButtonTexture != null ? NewButtonHeight : ButtonHeight;
        var menuEndX = visibleHudX + visibleHudWidth;
        var totalWidth = _topRowButtons.Length * buttonWidth + (_topRowButtons.Length - 1) * ButtonSpacing;
        var rightMargin = 10;
        var startX = menuEndX - totalWidth - rightMargin;
        var menuHeight = GetHudHeight();
        var rowHeight = buttonHeight * 2 + ButtonSpacing;
        var topRowY = hudY + (menuHeight - rowHeight) / 2;
        var bottomRowY = topRowY + buttonHeight + ButtonSpacing;
        
        for (int i = 0; i < _topRowButtons.Length; i++)
        {
            var x = startX + i * (buttonWidth + ButtonSpacing);
            if (mouseState.X >= x && mouseState.X <= x + buttonWidth && mouseState.Y >= topRowY && mouseState.Y <= topRowY + buttonHeight)
            {
                _hoveredButton = _topRowButtons[i];
            }
        }

        for (int i = 0; i < _bottomRowButtons.Length; i++)
        {
            var x = startX + i * (buttonWidth + ButtonSpacing);
            if (mouseState.X >= x && mouseState.X <= x + buttonWidth && mouseState.Y >= bottomRowY && mouseState.Y <= bottomRowY + buttonHeight)
            {
                _hoveredButton = _bottomRowButtons[i];
            }
        }

        // A fresh left press on the 6-pixel handle starts a resize, any other fresh press goes to
        // HandleMouseClick, and a held button only updates a resize already under way.
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            if (_previousMouseState.LeftButton == ButtonState.Released)
            {
                if (mouseState.X >= chatX && mouseState.X <= chatX + ChatHistoryWidth && mouseState.Y >= chatY && mouseState.Y <= chatY + ResizeHandleHeight)
                {
                    _isDraggingChatResize = true;
                    _dragStartY = mouseState.Y;
                    _dragStartLines = _chatHistoryLines;
                }
                else
                {
                    HandleMouseClick(mouseState.X, mouseState.Y);
                }
            }
            else if (_isDraggingChatResize)
            {
                // Dragging up adds rows: the total drag since the press is divided by the 20-pixel
                // row height with truncation. Example: starting at 5 rows and dragging 45 pixels
                // up gives 2 more rows, 7; the result is clamped to 3 to 15.
                var deltaY = (_dragStartY - mouseState.Y);
                var linesDelta = deltaY / ChatLineHeight;
                _chatHistoryLines = Math.Clamp(_dragStartLines + linesDelta, MinChatHistoryLines, MaxChatHistoryLines);
            }
        }
        else
        {
            _isDraggingChatResize = false;
        }

        // One standard wheel notch is 120 units, so each notch scrolls one message; a positive
        // delta raises the offset toward older messages, and the offset stays between 0 and the
        // history count minus the visible rows.
        var scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
        if (scrollDelta != 0 && IsMouseOverChatHistory(mouseState.X, mouseState.Y))
        {
            _chatScrollOffset += scrollDelta / 120;
            var maxScroll = Math.Max(0, _chatManager.HistoryCount - _chatHistoryLines);
            _chatScrollOffset = Math.Clamp(_chatScrollOffset, 0, maxScroll);
        }

        UpdateExpBar(deltaTime, mouseState);
        UpdateXpCircleBar(deltaTime, mouseState);
        UpdateHpOrbHover(mouseState);
        
        // HP and MP fractions go to the renderer each frame; zero maxima give 0 instead of a
        // division by zero, and stamina is clamped to 0 to 1 for the cropped fill.
        if (_hpBarRenderer != null && _hpBarRenderer.IsLoaded)
        {
            _hpBarRenderer.Update(deltaTime);
            
            if (_player != null)
            {
                float hpPercent = _player.MaxHitPoints > 0 ? (float)_player.HitPoints / _player.MaxHitPoints : 0f;
                float mpPercent = _player.MaxMana > 0 ? (float)_player.Mana / _player.MaxMana : 0f;
                _hpBarRenderer.SetHpPercent(hpPercent);
                _hpBarRenderer.SetMpPercent(mpPercent);
            }

            if (_player != null)
            {
                _staminaPercent = _player.MaxStamina > 0 ? (float)_player.Stamina / _player.MaxStamina : 0f;
                _staminaPercent = Math.Clamp(_staminaPercent, 0f, 1f);
            }
        }
        
        // Saved for the tooltips drawn later in Draw.
        _mouseX = mouseState.X;
        _mouseY = mouseState.Y;
        _previousKeyState = keyState;
        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Finds which part of the orb the cursor is on. The orb sits in an 80-pixel box 5 pixels in
    /// from the HUD corner; inside its 40-pixel radius the stamina strip wins first, then the left
    /// half counts as HP and the right half as MP. Zones stay None until the HP bar renderer has
    /// loaded.
    /// </summary>
    private void UpdateHpOrbHover(MouseState mouseState)
    {
        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var hudY = screenHeight - GetHudHeight();
        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var orbX = visibleHudX + 5;
        var orbY = hudY + 5;
        var hpOrbX = orbX + 40;
        var hpOrbY = orbY + 40;
        var hpOrbRadius = 40;
        
        var dx = mouseState.X - hpOrbX;
        var dy = mouseState.Y - hpOrbY;
        _isMouseOverHpOrb = (dx * dx + dy * dy) <= hpOrbRadius * hpOrbRadius;

        _orbHoverZone = OrbHoverZone.None;
        if (_isMouseOverHpOrb && _hpBarRenderer != null && _hpBarRenderer.IsLoaded)
        {
            var barX = orbX + (80 - _hpBarRenderer.Width) / 2;
            var barY = orbY + (80 - _hpBarRenderer.Height) / 2;
            // Without the empty stamina texture a 12 by 77 strip is assumed, placed at the same
            // offset DrawStaminaBar uses.
            var staminaW = _staminaEmptyTexture?.Width ?? 12;
            var staminaH = _staminaEmptyTexture?.Height ?? 77;
            var staminaX = barX + 58;
            var staminaY = barY + 24;
            if (mouseState.X >= staminaX && mouseState.X < staminaX + staminaW &&
                mouseState.Y >= staminaY && mouseState.Y < staminaY + staminaH)
            {
                _orbHoverZone = OrbHoverZone.Stamina;
            }
            else if (mouseState.X < hpOrbX)
            {
                _orbHoverZone = OrbHoverZone.HP;
            }
            else
            {
                _orbHoverZone = OrbHoverZone.MP;
            }
        }
    }

    /// <summary>
    /// Keeps the experience bar in step with the player: it recomputes the fraction, starts the
    /// gain glow when experience rises, spawns fireworks when the level changes, and animates the
    /// displayed fill. With animated UI off, the fill snaps and every effect is cleared.
    /// </summary>
    private void UpdateExpBar(float deltaTime, MouseState mouseState)
    {
        if (_player == null) return;

        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var barX = (screenWidth - ExpBarWidth) / 2 + _uiOffset.X;
        var barY = screenHeight - GetHudHeight() - ExpBarHeight - 2;

        _isMouseOverExpBar = new Rectangle(barX, barY, ExpBarWidth, ExpBarHeight).Contains(mouseState.Position);

        _currentBarFill = ExperienceProgress.Fraction(_player.Experience, _player.ExpRequired);

        if (_player.Experience > _lastExperience)
        {
            _expGainGlowTimer = 0.6f;
        }
        _lastExperience = _player.Experience;

        // No fireworks when the last level was 0, which covers a player set with no level; the
        // level is recorded either way.
        if (_player.Level != _lastLevel && _lastLevel != 0 && PerformanceSettings.EnableAnimatedUI)
        {
            SpawnLevelUpFireworks(screenWidth, screenHeight);
        }
        _lastLevel = _player.Level;

        bool animate = PerformanceSettings.EnableAnimatedUI;
        if (animate)
        {
            // The displayed fill moves at 3 bar-widths per second and lands exactly on the target
            // once the gap is smaller than one step. Example: at 60 frames per second each step is
            // 0.05, so going from empty to full takes about a third of a second.
            if (Math.Abs(_displayedBarFill - _currentBarFill) > 0.001f)
            {
                float diff = _currentBarFill - _displayedBarFill;
                float step = 3.0f * deltaTime;
                _displayedBarFill = Math.Abs(diff) < step ? _currentBarFill : _displayedBarFill + Math.Sign(diff) * step;
            }
        }
        else
        {
            _displayedBarFill = _currentBarFill;
        }

        if (animate)
        {
            // The shine position cycles every 5 seconds.
            _experienceShineTime = (_experienceShineTime + deltaTime) % 5.0f;
            if (_expGainGlowTimer > 0)
            {
                _expGainGlowTimer = Math.Max(0f, _expGainGlowTimer - deltaTime);
            }
            UpdateFireworks(deltaTime);
        }
        else
        {
            _experienceShineTime = 0f;
            _expGainGlowTimer = 0f;
            _fireworks.Clear();
        }
    }

    /// <summary>
    /// Animates the XP ring fill, runs its glow and flash timers, tests hover on the ring, and
    /// handles the skill popup: opening and closing it, tracking the hovered icon, and raising
    /// OnXpSkillActivated on a click.
    /// </summary>
    private void UpdateXpCircleBar(float deltaTime, MouseState mouseState)
    {
        if (_player == null) return;
        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;

        // 100 circles fill the ring; the displayed fill moves 2 units per second, so a full sweep
        // takes half a second.
        var targetFill = Math.Clamp(_xpCircles / 100f, 0f, 1f);
        if (PerformanceSettings.EnableAnimatedUI)
        {
            var diff = targetFill - _xpCircleDisplayed;
            var step = 2f * deltaTime;
            _xpCircleDisplayed = Math.Abs(diff) < step ? targetFill : _xpCircleDisplayed + Math.Sign(diff) * step;
        }
        else
        {
            _xpCircleDisplayed = targetFill;
        }

        if (_xpStarActive)
            _xpStarGlowTimer += deltaTime;
        else
            _xpStarGlowTimer = 0f;

        if (_xpStarFlashTimer > 0f)
            _xpStarFlashTimer = Math.Max(0f, _xpStarFlashTimer - deltaTime);

        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var hudTop = screenHeight - GetHudHeight();
        var orbX = visibleHudX + 5;
        var orbY = hudTop + 5;
        var hpOrbCenterX = orbX + 40;
        var hpOrbCenterY = orbY + 40;
        var dx = mouseState.X - hpOrbCenterX;
        var dy = mouseState.Y - hpOrbCenterY;
        // Hover counts only on the ring band, 43 to 46 pixels from the orb center, so the orb
        // inside it keeps its own tooltips.
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        _isMouseOverXpBar = dist >= XpRingRadius - XpRingThickness && dist <= XpRingRadius;

        var xpRingToggled = false;
        // Clicking the ring toggles the popup while the star is active and skills are offered;
        // xpRingToggled stops the later outside-click branch from acting on the same click.
        if (_xpStarActive && _isMouseOverXpBar && mouseState.LeftButton == ButtonState.Pressed
            && _previousMouseState.LeftButton == ButtonState.Released && _xpSkillOptions.Count > 0)
        {
            _xpSkillPopupVisible = !_xpSkillPopupVisible;
            xpRingToggled = true;
        }

        // Auto-open needs a flash above 0.4 seconds, which happens only in the first 0.1 seconds
        // after OnXPStarModeChanged sets 0.5; the 0.3 flash from a circle gain never reaches it.
        if (_xpStarActive && !_xpSkillPopupVisible && _xpSkillOptions.Count > 0 && _xpStarFlashTimer > 0.4f)
        {
            _xpSkillPopupVisible = true;
        }

        if (_xpSkillPopupVisible && _xpSkillOptions.Count > 0)
        {
            var popupRect = GetXpSkillPopupRect(screenWidth, screenHeight);
            if (mouseState.X >= popupRect.X && mouseState.X <= popupRect.X + popupRect.Width &&
                mouseState.Y >= popupRect.Y && mouseState.Y <= popupRect.Y + popupRect.Height)
            {
                // Hover index: subtract the 8-pixel pad, divide by the 56-pixel icon pitch, and
                // reject the 8-pixel gaps. Example: relX 50 falls in slot 0 but past its 48-pixel
                // icon, so nothing is hovered; relX 60 hovers slot 1.
                var relX = mouseState.X - popupRect.X - 8;
                var itemWidth = XpSkillIconSize + XpSkillIconGap;
                _xpSkillHovered = relX >= 0 ? relX / itemWidth : -1;
                if (_xpSkillHovered >= 0 && _xpSkillHovered < _xpSkillOptions.Count)
                {
                    var iconX = _xpSkillHovered * itemWidth;
                    if (relX < iconX || relX > iconX + XpSkillIconSize) _xpSkillHovered = -1;
                }
                else
                {
                    _xpSkillHovered = -1;
                }

                if (_xpSkillHovered >= 0 && mouseState.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    var spell = _xpSkillOptions[_xpSkillHovered];
                    OnXpSkillActivated?.Invoke(spell);
                    _xpSkillPopupVisible = false;
                }
            }
            else
            {
                _xpSkillHovered = -1;
                // Otherwise a ring click outside the popup closes it, unless the toggle above
                // already handled this click.
                if (!xpRingToggled && _isMouseOverXpBar && mouseState.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    _xpSkillPopupVisible = false;
                }
            }
        }
    }

    /// <summary>
    /// Popup rectangle centered on the HUD, sized for every option, sitting 4 pixels above the XP
    /// strip top. Example: three options give 3 times 48 plus 2 times 8 plus 2 times 8, 176 pixels
    /// wide, and 80 pixels high.
    /// </summary>
    private Rectangle GetXpSkillPopupRect(int screenWidth, int screenHeight)
    {
        var optionCount = _xpSkillOptions.Count;
        var totalW = optionCount * XpSkillIconSize + (optionCount - 1) * XpSkillIconGap + XpSkillReelPad * 2;
        var popupH = XpSkillIconSize + 32;
        var baseY = screenHeight - GetHudHeight() - ExpBarHeight - 6 - XpCircleBarHeight;
        var popupX = (screenWidth - totalW) / 2 + _uiOffset.X;
        var popupY = baseY - popupH - 4;
        return new Rectangle(popupX, popupY, totalW, popupH);
    }

    /// <summary>
    /// Public level-up hook, also reached by the /level command: launches fireworks and empties
    /// both fills, so the bar climbs from zero to the new fraction.
    /// </summary>
    public void OnLevelUp()
    {
        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        SpawnLevelUpFireworks(screenWidth, screenHeight);
        _displayedBarFill = 0f;
        _currentBarFill = 0f;
    }

    /// <summary>
    /// Six rockets spread evenly along the bar at 0, 80, 160, 240, 320 and 400 pixels from its left
    /// edge, each bursting after 0.3 to 0.5 seconds in one of six warm colors.
    /// </summary>
    private void SpawnLevelUpFireworks(int screenWidth, int screenHeight)
    {
        var barX = (screenWidth - ExpBarWidth) / 2 + _uiOffset.X;
        var barY = screenHeight - GetHudHeight() - ExpBarHeight - 2;

        var colors = new[] {
            new Color(255, 215, 0), new Color(255, 240, 100), Color.White,
            new Color(255, 180, 50), new Color(255, 200, 80), new Color(200, 255, 200)
        };

        for (int i = 0; i < 6; i++)
        {
            var xOffset = ExpBarWidth * (i / 5f);
            _fireworks.Add(new Firework
            {
                Origin = new Vector2(barX + xOffset, barY),
                Timer = 0f,
                BurstTime = 0.3f + (float)_expRandom.NextDouble() * 0.2f,
                HasBurst = false,
                BaseColor = colors[i % colors.Length]
            });
        }
    }

    /// <summary>
    /// Walks rockets and sparks backward so removing one does not skip the next. Before its burst a
    /// rocket only counts time; at the burst it spawns sparks; afterward sparks age, move and fall,
    /// and the rocket is dropped when none remain.
    /// </summary>
    private void UpdateFireworks(float deltaTime)
    {
        for (int i = _fireworks.Count - 1; i >= 0; i--)
        {
            var fw = _fireworks[i];
            fw.Timer += deltaTime;

            if (!fw.HasBurst)
            {
                if (fw.Timer >= fw.BurstTime)
                {
                    fw.HasBurst = true;
                    // 20 to 30 sparks, spaced evenly around a circle with up to 0.3 radians of
                    // jitter, moving 80 to 140 pixels per second, living 1 to 1.5 seconds, and
                    // starting 60 to 100 pixels above the origin.
                    var particleCount = 20 + _expRandom.Next(11);
                    var burstY = fw.Origin.Y - 60f - (float)_expRandom.NextDouble() * 40f;

                    for (int j = 0; j < particleCount; j++)
                    {
                        var angle = (float)(j * Math.PI * 2 / particleCount + _expRandom.NextDouble() * 0.3);
                        var speed = 80f + (float)_expRandom.NextDouble() * 60f;
                        var life = 1.0f + (float)_expRandom.NextDouble() * 0.5f;

                        fw.Particles.Add(new FireworkParticle
                        {
                            Pos = new Vector2(fw.Origin.X, burstY),
                            Vel = new Vector2((float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed),
                            Color = fw.BaseColor,
                            Life = life,
                            MaxLife = life,
                            Size = 2f + (float)_expRandom.NextDouble() * 2f
                        });
                    }
                }
            }
            else
            {
                for (int k = fw.Particles.Count - 1; k >= 0; k--)
                {
                    var p = fw.Particles[k];
                    p.Life -= deltaTime;
                    if (p.Life <= 0)
                    {
                        fw.Particles.RemoveAt(k);
                    }
                    else
                    {
                        p.Pos += p.Vel * deltaTime;
                        // Gravity adds 120 pixels per second squared downward, then the velocity
                        // is damped by 2 percent on each update.
                        p.Vel.Y += 120f * deltaTime;
                        p.Vel *= 0.98f;
                        // FireworkParticle is a struct, so the changed copy must be stored back or
                        // the update would be lost.
                        fw.Particles[k] = p;
                    }
                }

                if (fw.Particles.Count == 0)
                {
                    _fireworks.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Required experience grows 15 percent per level from 100: level 10 needs 100 times 1.15 to
    /// the 10th, about 404. Level 0 returns 100 and levels from 140 up return a fixed cap.
    /// </summary>
    private static ulong GetExpRequiredForLevel(byte level)
    {
        if (level <= 0) return 100;
        if (level >= 140) return 999999999999;
        return (ulong)(100 * Math.Pow(1.15, level));
    }

    /// <summary>
    /// Area where wheel scrolling applies: the chat column from 18 pixels per row plus 5 above the
    /// HUD top down to the HUD top.
    /// </summary>
    private bool IsMouseOverChatHistory(int mouseX, int mouseY)
    {
        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var hudY = screenHeight - GetHudHeight();
        var chatY = hudY - (_chatHistoryLines * 18) - 5;
        var chatX = (screenWidth - Math.Min(screenWidth, MaxHudContentWidth)) / 2 + _uiOffset.X + 5;
        return mouseX >= chatX && mouseX <= chatX + ChatHistoryWidth &&
               mouseY >= chatY && mouseY <= hudY;
    }

    /// <summary>
    /// Routes a fresh left click. Open popups come first, the PK menu and then the settings panel,
    /// each able to consume it. Then the To: field, the channel button and the chat input take
    /// focus or cycle the channel, and last the button grid raises OnButtonClicked; the first hit
    /// returns.
    /// </summary>
    private void HandleMouseClick(int mouseX, int mouseY)
    {
        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var hudY = screenHeight - GetHudHeight();
        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var menuEndX = visibleHudX + visibleHudWidth;
        
        if (_showPKModeMenu)
        {
            if (HandlePKModeMenuClick(mouseX, mouseY))
                return;
        }
        
        if (_showChatSettings)
        {
            if (HandleChatSettingsClick(mouseX, mouseY, screenWidth, screenHeight))
                return;
        }
        
        // Chat widget sizes follow their textures when loaded, else fixed sizes, and must match
        // Draw so clicks land on what is shown. The widgets sit in a row 18 pixels below the HUD
        // top, starting 110 pixels in: target field, 5-pixel gap, channel button, gap, input.
        var chatInputHeight = _chatInputTexture?.Height ?? ChatInputHeight;
        var chatButtonWidth = _buttonSmallTexture?.Width ?? 40;
        var chatButtonHeight = _buttonSmallTexture?.Height ?? ChatInputHeight;
        var chatTargetWidth = _chatTargetTexture?.Width ?? 80;
        var chatTargetHeight = _chatTargetTexture?.Height ?? ChatInputHeight;
        var chatInputY = hudY + 18;
        
        var targetX = visibleHudX + 80 + 30;
        var targetY = chatInputY + (chatInputHeight - chatTargetHeight) / 2;
        if (mouseX >= targetX && mouseX <= targetX + chatTargetWidth &&
            mouseY >= targetY && mouseY <= targetY + chatTargetHeight)
        {
            _chatTargetActive = true;
            _chatActive = false;
            return;
        }
        
        var channelButtonX = targetX + chatTargetWidth + 5;
        var channelButtonY = chatInputY + (chatInputHeight - chatButtonHeight) / 2;
        if (mouseX >= channelButtonX && mouseX <= channelButtonX + chatButtonWidth &&
            mouseY >= channelButtonY && mouseY <= channelButtonY + chatButtonHeight)
        {
            _chatManager.CycleChannel();
            return;
        }
        
        var chatInputX = channelButtonX + chatButtonWidth + 5;
        // The input hit area uses ChatInputWidth, 350 pixels, the same width the textured input
        // box is drawn at.
        if (mouseX >= chatInputX && mouseX <= chatInputX + ChatInputWidth &&
            mouseY >= chatInputY && mouseY <= chatInputY + chatInputHeight)
        {
            _chatActive = true;
            _chatTargetActive = false;
            return;
        }

        var buttonWidth = _menuButtonTexture != null ? NewButtonWidth : ButtonWidth;
        var buttonHeight = _menuButtonTexture != null ? NewButtonHeight : ButtonHeight;
        var menuHeight = GetHudHeight();
        var totalWidth = _topRowButtons.Length * buttonWidth + (_topRowButtons.Length - 1) * ButtonSpacing;
        var rightMargin = 10;
        var startX = menuEndX - totalWidth - rightMargin;
        var rowHeight = buttonHeight * 2 + ButtonSpacing;
        var topRowY = hudY + (menuHeight - rowHeight) / 2;
        var bottomRowY = topRowY + buttonHeight + ButtonSpacing;
        
        for (int i = 0; i < _topRowButtons.Length; i++)
        {
            var x = startX + i * (buttonWidth + ButtonSpacing);
            if (mouseX >= x && mouseX <= x + buttonWidth && mouseY >= topRowY && mouseY <= topRowY + buttonHeight)
            {
                // The Capture column opens the PK mode menu anchored at this button instead of
                // raising an event; its label shows the current mode.
                if (_topRowButtons[i] == "Capture")
                {
                    _showPKModeMenu = !_showPKModeMenu;
                    // Anchoring at this button's top-left lets the menu stack upward from it.
                    if (_showPKModeMenu)
                    {
                        _pkModeMenuX = x;
                        _pkModeMenuY = topRowY;
                    }
                }
                else
                {
                    OnButtonClicked?.Invoke(_topRowButtons[i]);
                }
                return;
            }
        }

        for (int i = 0; i < _bottomRowButtons.Length; i++)
        {
            var x = startX + i * (buttonWidth + ButtonSpacing);
            if (mouseX >= x && mouseX <= x + buttonWidth && mouseY >= bottomRowY && mouseY <= bottomRowY + buttonHeight)
            {
                OnButtonClicked?.Invoke(_bottomRowButtons[i]);
                return;
            }
        }
    }

    /// <summary>
    /// Renders the HUD in layers, back to front: menu background, chat history and its widgets, HP
    /// orb, button grid, hotkeys, experience bar with fireworks, XP ring and popup, settings panel,
    /// PK menu, and tooltips last so they cover everything. Apart from the font, chat line and
    /// hotkey text caches, nothing here changes state.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.FontSystem fontSystem)
    {
        // Fonts are fetched once per FontSystem; the title font comes from
        // Game1.Instance.CinzelFontSystem rather than the one passed in.
        if (_lastFontSystem != fontSystem || _cachedFont12 == null)
        {
            _cachedFont12 = fontSystem.GetFont(12);
            _cachedSmallFont10 = fontSystem.GetFont(10);
            _cachedChatFont14 = fontSystem.GetFont(14);
            _cachedCinzelFont14 = Game1.Instance.CinzelFontSystem.GetFont(14);
            _cachedChatBoxFont16 = fontSystem.GetFont(16);
            _lastFontSystem = fontSystem;
        }
        
        var font = _cachedFont12;
        var smallFont = _cachedSmallFont10;
        var chatFont = _cachedChatFont14;
        var titleFont = _cachedCinzelFont14;
        var chatBoxFont = _cachedChatBoxFont16;

        var screenWidth = _game.GraphicsDevice.Viewport.Width;
        var screenHeight = _game.GraphicsDevice.Viewport.Height + _uiOffset.Y;
        var hudHeight = GetHudHeight();
        var hudY = screenHeight - hudHeight;
        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var visibleHudRight = visibleHudX + visibleHudWidth;

        // With textures, the HUD is assembled from end caps at the visible edges, the menu image
        // centered on the screen, and connectors stretched between them. Example: on a 1920-wide
        // screen a 750-wide menu starts at X 585, so the left connector fills from the left cap's
        // right edge to 585.
        if (_menuTexture != null)
        {
            var menuX = (screenWidth - _menuTexture.Width) / 2 + _uiOffset.X;
            var menuLeftEdge = visibleHudX + (_menuLeftTexture != null ? _menuLeftTexture.Width : 0);
            var menuRightEdge = _menuRightTexture != null
                ? visibleHudRight - _menuRightTexture.Width
                : visibleHudRight;

            if (_menuLeftTexture != null)
            {
                spriteBatch.Draw(_menuLeftTexture,
                    new Rectangle(
                        visibleHudX,
                        hudY,
                        _menuLeftTexture.Width,
                        _menuLeftTexture.Height),
                    Color.White);
            }

            if (_menuRightTexture != null)
            {
                spriteBatch.Draw(_menuRightTexture,
                    new Rectangle(menuRightEdge, hudY, _menuRightTexture.Width, _menuRightTexture.Height),
                    Color.White);
            }

            if (_menuLeftConnector != null)
            {
                var connectorX = menuLeftEdge;
                var connectorWidth = menuX - connectorX;
                // Connectors are skipped when the caps and the center piece meet or overlap, as on
                // narrow screens.
                if (connectorWidth > 0)
                {
                    spriteBatch.Draw(_menuLeftConnector,
                        new Rectangle(connectorX, hudY, connectorWidth, _menuLeftConnector.Height),
                        Color.White);
                }
            }

            if (_menuRightConnector != null)
            {
                var connectorX = menuX + _menuTexture.Width;
                var connectorWidth = menuRightEdge - connectorX;
                if (connectorWidth > 0)
                {
                    spriteBatch.Draw(_menuRightConnector,
                        new Rectangle(connectorX, hudY, connectorWidth, _menuRightConnector.Height),
                        Color.White);
                }
            }

            spriteBatch.Draw(_menuTexture,
                new Rectangle(menuX, hudY, _menuTexture.Width, _menuTexture.Height),
                Color.White);
        }
        else
        {
            // Without the menu texture, a translucent dark strip with a gold top line is drawn in
            // its place.
            spriteBatch.Draw(pixel, new Rectangle(visibleHudX, hudY, visibleHudWidth, hudHeight), new Color(30, 25, 20, 240));
            spriteBatch.Draw(pixel, new Rectangle(visibleHudX, hudY, visibleHudWidth, 2), new Color(180, 150, 80));
        }

        if (!HideChat)
        {
            // Chat history is anchored to hudY and drawn above it, so adding rows grows it upward.
            DrawChatHistory(spriteBatch, pixel, chatFont, hudY, visibleHudX);

            var chatInputHeight = _chatInputTexture?.Height ?? ChatInputHeight;
            var chatButtonWidth = _buttonSmallTexture?.Width ?? 40;
            var chatButtonHeight = _buttonSmallTexture?.Height ?? ChatInputHeight;
            var chatTargetWidth = _chatTargetTexture?.Width ?? 80;
            var chatTargetHeight = _chatTargetTexture?.Height ?? ChatInputHeight;
            var chatInputY = hudY + 18;
            
            var targetX = visibleHudX + 80 + 30;
            var targetY = chatInputY + (chatInputHeight - chatTargetHeight) / 2;
            DrawChatTarget(spriteBatch, pixel, chatBoxFont, targetX, targetY);

            var channelButtonX = targetX + chatTargetWidth + 5;
            var channelButtonY = chatInputY + (chatInputHeight - chatButtonHeight) / 2;
            DrawChannelSelector(spriteBatch, pixel, titleFont, channelButtonX, channelButtonY);

            var chatInputX = channelButtonX + chatButtonWidth + 5;
            DrawChatInput(spriteBatch, pixel, chatBoxFont, chatInputX, chatInputY);
        }

        DrawHpOrb(spriteBatch, pixel, font, hudY, visibleHudX);

        var buttonWidth = _menuButtonTexture != null ? NewButtonWidth : ButtonWidth;
        var buttonHeight = _menuButtonTexture != null ? NewButtonHeight : ButtonHeight;
        var totalWidth = _topRowButtons.Length * buttonWidth + (_topRowButtons.Length - 1) * ButtonSpacing;
        var rightMargin = 10;
        var startX = visibleHudRight - totalWidth - rightMargin;
        var rowHeight = buttonHeight * 2 + ButtonSpacing;
        var topRowY = hudY + (hudHeight - rowHeight) / 2;
        DrawButtonGrid(spriteBatch, pixel, titleFont, startX, topRowY);

        // Hotkeys start at the same X as the chat target field, 60 pixels below the HUD top,
        // matching GetHotkeySlotBounds.
        var hotkeyY = hudY + 60;
        DrawHotkeyBar(spriteBatch, pixel, smallFont, visibleHudX + 80 + 30, hotkeyY);

        DrawExpBar(spriteBatch, pixel, smallFont, screenWidth, screenHeight);
        DrawXpCircleBar(spriteBatch, pixel, smallFont, titleFont, screenWidth, screenHeight);

        if (_showChatSettings)
        {
            DrawChatSettings(spriteBatch, pixel, font, smallFont, screenWidth, screenHeight);
        }

        DrawPKModeMenu(spriteBatch, pixel, titleFont);

        DrawTooltips(spriteBatch, pixel, font, screenWidth, screenHeight);
    }

    /// <summary>
    /// Draws at most one tooltip: the inventory count while the Items button is hovered, otherwise
    /// the orb readout for the hovered zone. Boxes get a 1-pixel border and are kept on screen.
    /// </summary>
    private void DrawTooltips(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int screenWidth, int screenHeight)
    {
        if (_hoveredButton == "Items" && _inventory != null)
        {
            int current = _inventory.ItemCount;
            // The count is shown against a fixed 40 and turns red when it reaches that number.
            const int max = 40;
            string text = $"Inventory: {current} / {max}";
            var measure = font.MeasureString(text);
            const int pad = 8;
            int w = (int)measure.X + pad * 2;
            int h = (int)measure.Y + pad * 2;
            // The inventory tooltip sits up and to the right of the cursor and is clamped 4 pixels
            // inside the screen.
            int tx = Math.Clamp(_mouseX + 16, 4, screenWidth - w - 4);
            int ty = Math.Clamp(_mouseY - h - 8, 4, screenHeight - h - 4);

            spriteBatch.Draw(pixel, new Rectangle(tx, ty, w, h), new Color(0, 0, 0, 220));
            var bd = new Color(180, 170, 140);
            spriteBatch.Draw(pixel, new Rectangle(tx, ty, w, 1), bd);
            spriteBatch.Draw(pixel, new Rectangle(tx, ty + h - 1, w, 1), bd);
            spriteBatch.Draw(pixel, new Rectangle(tx, ty, 1, h), bd);
            spriteBatch.Draw(pixel, new Rectangle(tx + w - 1, ty, 1, h), bd);

            var color = current >= max ? new Color(220, 60, 60) : Color.White;
            font.DrawText(spriteBatch, text, new Vector2(tx + pad, ty + pad), color);
            return;
        }

        if (_orbHoverZone == OrbHoverZone.None || _player == null) return;
        string label;
        string valueText;
        Color labelColor;
        float pct;
        switch (_orbHoverZone)
        {
            case OrbHoverZone.HP:
                label = "Hit Points";
                valueText = $"{_player.HitPoints} / {_player.MaxHitPoints}";
                labelColor = new Color(220, 60, 60);
                pct = _player.MaxHitPoints > 0 ? (float)_player.HitPoints / _player.MaxHitPoints : 0f;
                break;
            case OrbHoverZone.MP:
                label = "Mana";
                valueText = $"{_player.Mana} / {_player.MaxMana}";
                labelColor = new Color(70, 130, 255);
                pct = _player.MaxMana > 0 ? (float)_player.Mana / _player.MaxMana : 0f;
                break;
            default:
                label = "Stamina";
                valueText = $"{_player.Stamina} / {_player.MaxStamina}";
                labelColor = new Color(80, 200, 80);
                pct = _player.MaxStamina > 0 ? (float)_player.Stamina / _player.MaxStamina : 0f;
                break;
        }

        // The percent line truncates: 37 of 120 HP is 30.8 percent and shows as 30%.
        string pctLine = $"{(int)(Math.Clamp(pct, 0f, 1f) * 100)}%";
        var m1 = font.MeasureString(label);
        var m2 = font.MeasureString(valueText);
        var m3 = font.MeasureString(pctLine);
        const int pad2 = 10;
        const int lineGap = 4;
        int tw = (int)Math.Max(m1.X, Math.Max(m2.X, m3.X)) + pad2 * 2;
        int th = (int)(m1.Y + m2.Y + m3.Y) + lineGap * 2 + pad2 * 2;

        // The orb tooltip goes down and right of the cursor, flips left or up when it would leave
        // the screen, then is clamped 4 pixels inside the edges.
        int tx2 = _mouseX + 16;
        int ty2 = _mouseY + 16;
        if (tx2 + tw > screenWidth) tx2 = _mouseX - tw - 8;
        if (ty2 + th > screenHeight) ty2 = _mouseY - th - 8;
        tx2 = Math.Max(4, Math.Min(tx2, screenWidth - tw - 4));
        ty2 = Math.Max(4, Math.Min(ty2, screenHeight - th - 4));

        spriteBatch.Draw(pixel, new Rectangle(tx2, ty2, tw, th), new Color(0, 0, 0, 220));
        var border = new Color(180, 170, 140);
        spriteBatch.Draw(pixel, new Rectangle(tx2, ty2, tw, 1), border);
        spriteBatch.Draw(pixel, new Rectangle(tx2, ty2 + th - 1, tw, 1), border);
        spriteBatch.Draw(pixel, new Rectangle(tx2, ty2, 1, th), border);
        spriteBatch.Draw(pixel, new Rectangle(tx2 + tw - 1, ty2, 1, th), border);

        int xx = tx2 + pad2;
        int yy = ty2 + pad2;
        font.DrawText(spriteBatch, label, new Vector2(xx, yy), labelColor);
        yy += (int)m1.Y + lineGap;
        font.DrawText(spriteBatch, valueText, new Vector2(xx, yy), Color.White);
        yy += (int)m2.Y + lineGap;
        font.DrawText(spriteBatch, pctLine, new Vector2(xx, yy), new Color(200, 200, 200));
    }

    /// <summary>
    /// Draws the experience bar through ExperienceBarChrome, a hover readout panel above it, and
    /// the fireworks.
    /// </summary>
    private void DrawExpBar(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int screenWidth, int screenHeight)
    {
        if (_player == null) return;

        var barX = (screenWidth - ExpBarWidth) / 2 + _uiOffset.X;
        var barY = screenHeight - GetHudHeight() - ExpBarHeight - 2;
        // A game theme, when set, supplies the palette and font instead of the defaults passed in.
        var palette = _game.Theme?.Palette ?? DefaultExperiencePalette;
        font = _game.Theme?.Fonts.Body(12) ?? font;

        var barRect = new Rectangle(barX, barY, ExpBarWidth, ExpBarHeight);
        ExperienceBarChrome.Draw(spriteBatch, pixel,
            barRect, palette, _displayedBarFill, _experienceShineTime, _expGainGlowTimer / 0.6f, _isMouseOverExpBar);

        if (_isMouseOverExpBar)
        {
            // Exact numbers with thousands separators and the fraction to two decimals; with no
            // requirement, only the level and experience show.
            var expText = _player.ExpRequired > 0
                ? $"Level {_player.Level}  |  EXP {_player.Experience:N0} / {_player.ExpRequired:N0}  ({_currentBarFill * 100:F2}%)"
                : $"Level {_player.Level}  |  EXP {_player.Experience:N0}";
            var textSize = font.MeasureString(expText);

            // The readout centers on the bar but stays 10 pixels from both screen edges, and its
            // top sits the text height plus 14 pixels above the bar.
            var maxTextX = Math.Max(10, screenWidth - (int)textSize.X - 10);
            var textX = Math.Clamp(barX + (ExpBarWidth - (int)textSize.X) / 2, 10, maxTextX);
            var textY = barY - (int)textSize.Y - ExpBarHeight;

            ProceduralUI.DrawPanel(spriteBatch, pixel,
                new Rectangle(textX - 7, textY - 5, (int)textSize.X + 14, (int)textSize.Y + 10),
                palette, null, null, null, 1f);

            font.DrawText(spriteBatch, expText, new Vector2(textX, textY),
                palette.InkDark);
        }

        foreach (var fw in _fireworks)
        {
            // Before bursting, a rocket is a 3-pixel dot rising up to 100 pixels as its timer
            // nears BurstTime.
            if (!fw.HasBurst)
            {
                var progress = Math.Clamp(fw.Timer / fw.BurstTime, 0f, 1f);
                var riseY = fw.Origin.Y - (progress * 100f);
                spriteBatch.Draw(pixel, new Rectangle((int)fw.Origin.X - 1, (int)riseY, 3, 3), fw.BaseColor);
            }
            else
            {
                foreach (var p in fw.Particles)
                {
                    var delta = p;
                    // Sparks fade and shrink with their remaining life; multiplying the color
                    // scales alpha too, and the size never drops below 1 pixel.
                    var lifeRatio = delta.Life / delta.MaxLife;
                    var color = delta.Color * lifeRatio;
                    var size = Math.Max(1, (int)(delta.Size * lifeRatio));
                    spriteBatch.Draw(pixel, new Rectangle((int)delta.Pos.X, (int)delta.Pos.Y, size, size), color);
                }
            }
        }
    }

    /// <summary>
    /// Draws the XP ring one pixel at a time around the HP orb center, then the hover label and the
    /// skill popup. Each pixel blends fill and background by how much of it lies inside the filled
    /// arc, with soft inner and outer edges.
    /// </summary>
    private void DrawXpCircleBar(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, FontStashSharp.SpriteFontBase titleFont, int screenWidth, int screenHeight)
    {
        if (_player == null) return;

        var visibleHudWidth = Math.Min(screenWidth, MaxHudContentWidth);
        var visibleHudX = (screenWidth - visibleHudWidth) / 2 + _uiOffset.X;
        var hudTop = screenHeight - GetHudHeight();
        var orbX = visibleHudX + 5;
        var orbY = hudTop + 5;
        var hpCenterX = orbX + 40;
        var hpCenterY = orbY + 40;

        var fillAngle = Math.Clamp(_xpCircleDisplayed, 0f, 1f) * MathF.PI * 2f;
        var bgColor = new Color(15, 15, 25, 120);
        var fillColor = _xpStarActive ? new Color(80, 220, 255, 240) : new Color(60, 140, 220, 220);
        var starGlowColor = new Color(80, 200, 255);
        var ringOuter = XpRingRadius;
        var ringInner = XpRingRadius - XpRingThickness;
        var midR = ringOuter + 0.5f;
        var innerR = ringInner - 0.5f;

        // The loop covers a square one pixel wider than the ring and skips pixels outside the
        // band; outerFade and innerFade give each edge a one-pixel ramp, and their product is the
        // coverage.
        for (int dy = -ringOuter - 1; dy <= ringOuter + 1; dy++)
        {
            for (int dx = -ringOuter - 1; dx <= ringOuter + 1; dx++)
            {
                var dist = MathF.Sqrt(dx * dx + dy * dy);
                if (dist < innerR - 1 || dist > midR + 1) continue;

                var outerFade = Math.Clamp(midR - dist + 0.5f, 0f, 1f);
                var innerFade = Math.Clamp(dist - innerR + 0.5f, 0f, 1f);
                var alpha = outerFade * innerFade;
                if (alpha <= 0.01f) continue;

                // Atan2(dx, -dy) measures the angle clockwise from straight up, so the fill starts
                // at twelve o'clock and grows clockwise, wrapped into 0 to 2 pi.
                var angle = MathF.Atan2(dx, -dy);
                if (angle < 0) angle += MathF.PI * 2f;

                // The angle gap times the radius is roughly the arc distance in pixels, so the
                // fill edge softens over one pixel. Example: at half fill, a pixel exactly at the
                // bottom gets 0.5 fill and 0.5 background.
                var pixelFill = Math.Clamp((fillAngle - angle) * ringOuter + 0.5f, 0f, 1f);

                if (pixelFill > 0.01f)
                {
                    var blendedFillColor = fillColor;
                    if (_xpStarActive)
                    {
                        // While the star is active, the fill pulses toward light blue by 5 to 25
                        // percent; a running flash then blends toward pale yellow by the remaining
                        // flash seconds.
                        var glowPulse = 0.15f + 0.10f * MathF.Sin(_xpStarGlowTimer * 4f);
                        blendedFillColor = Color.Lerp(fillColor, starGlowColor, glowPulse);
                    }
                    if (_xpStarFlashTimer > 0f)
                        blendedFillColor = Color.Lerp(blendedFillColor, new Color(255, 255, 200), _xpStarFlashTimer);
                    spriteBatch.Draw(pixel, new Rectangle(hpCenterX + dx, hpCenterY + dy, 1, 1),
                        blendedFillColor * (alpha * pixelFill));
                }

                if (pixelFill < 0.99f)
                {
                    spriteBatch.Draw(pixel, new Rectangle(hpCenterX + dx, hpCenterY + dy, 1, 1),
                        bgColor * (alpha * (1f - pixelFill)));
                }
            }
        }

        if (_isMouseOverXpBar)
        {
            // The label sits above the ring, centered on the orb.
            var levelText = _xpStarActive ? "XP Star Active! Click to choose an XP Skill" : $"XP Circles: {_xpCircles}/100";
            var textSize = font.MeasureString(levelText);
            var textX = hpCenterX - (int)textSize.X / 2;
            var textY = hpCenterY - ringOuter - ChatInputHeight;
            spriteBatch.Draw(pixel, new Rectangle(textX - 6, textY - 3, (int)textSize.X + 12, (int)textSize.Y + 6), new Color(20, 20, 30, 230));
            font.DrawText(spriteBatch, levelText, new Vector2(textX, textY),
                _xpStarActive ? new Color(80, 220, 255) : Color.White);
        }

        if (_xpSkillPopupVisible && _xpSkillOptions.Count > 0)
        {
            DrawXpSkillPopup(spriteBatch, pixel, font, titleFont, screenWidth, screenHeight);
        }
    }

    /// <summary>
    /// Draws the popup panel with a pulsing border and, per option, a hover highlight, the skill
    /// icon or the first three letters of its name, a border, and the full name under the icon.
    /// Icon positions use the same pad and pitch as the hover test in UpdateXpCircleBar.
    /// </summary>
    private void DrawXpSkillPopup(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, FontStashSharp.SpriteFontBase titleFont, int screenWidth, int screenHeight)
    {
        var popupRect = GetXpSkillPopupRect(screenWidth, screenHeight);

        spriteBatch.Draw(pixel, popupRect, new Color(0, 0, 0, 200));

        // Border alpha swings between 0.3 and 0.9 with the glow timer.
        var borderAlpha = 0.6f + 0.3f * (float)Math.Sin(_xpStarGlowTimer * 3.0);
        var borderColor = new Color(60, 180, 240) * borderAlpha;
        spriteBatch.Draw(pixel, new Rectangle(popupRect.X, popupRect.Y, popupRect.Width, 1), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(popupRect.X, popupRect.Y + popupRect.Height - 1, popupRect.Width, 1), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(popupRect.X, popupRect.Y, 1, popupRect.Height), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(popupRect.X + popupRect.Width - 1, popupRect.Y, 1, popupRect.Height), borderColor);

        for (int i = 0; i < _xpSkillOptions.Count; i++)
        {
            var spell = _xpSkillOptions[i];
            var iconX = popupRect.X + XpSkillReelPad + i * (XpSkillIconSize + XpSkillIconGap);
            var iconY = popupRect.Y + 8;
            var isHovered = i == _xpSkillHovered;

            if (isHovered)
            {
                spriteBatch.Draw(pixel, new Rectangle(iconX - 3, iconY - 3, XpSkillIconSize + 6, XpSkillIconSize + 6),
                    new Color(60, 200, 255, 60));
            }

            spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, XpSkillIconSize, XpSkillIconSize),
                new Color(20, 25, 35, 220));

            if (_skillIconLoader != null)
            {
                // Icons come from the skill loader by spell ID; without a texture, the first three
                // letters of the name stand in.
                var iconTex = _skillIconLoader.GetIcon((uint)spell.Data.ID) as Texture2D;
                if (iconTex != null)
                {
                    var iconPad = 2;
                    spriteBatch.Draw(iconTex,
                        new Rectangle(iconX + iconPad, iconY + iconPad, XpSkillIconSize - iconPad * 2, XpSkillIconSize - iconPad * 2),
                        Color.White);
                }
                else
                {
                    var label = spell.Data.Name.Length > 3 ? spell.Data.Name.Substring(0, 3) : spell.Data.Name;
                    var labelSize = font.MeasureString(label);
                    font.DrawText(spriteBatch, label,
                        new Vector2(iconX + (XpSkillIconSize - labelSize.X) / 2, iconY + (XpSkillIconSize - labelSize.Y) / 2),
                        new Color(150, 180, 220));
                }
            }

            var border = isHovered ? new Color(80, 220, 255, 220) : new Color(50, 70, 100, 180);
            spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, XpSkillIconSize, 1), border);
            spriteBatch.Draw(pixel, new Rectangle(iconX, iconY + XpSkillIconSize - 1, XpSkillIconSize, 1), border);
            spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, 1, XpSkillIconSize), border);
            spriteBatch.Draw(pixel, new Rectangle(iconX + XpSkillIconSize - 1, iconY, 1, XpSkillIconSize), border);

            var nameText = spell.Data.Name;
            var nameSize = font.MeasureString(nameText);
            var nameColor = isHovered ? new Color(120, 220, 255) : new Color(170, 180, 200);
            var nameX = iconX + (XpSkillIconSize - nameSize.X) / 2;
            var nameY = iconY + XpSkillIconSize + 2;
            font.DrawText(spriteBatch, nameText, new Vector2(nameX, nameY), nameColor);
        }
    }

    /// <summary>
    /// With the renderer loaded, draws its orb centered in the 80-pixel box plus the stamina strip;
    /// otherwise a gold ring, a dark disc and a red fill rising from the bottom by the HP fraction.
    /// </summary>
    private void DrawHpOrb(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int hudY, int contentLeftOffset = 0)
    {
        var orbX = contentLeftOffset + 5;
        var orbY = hudY + 5;

        if (_hpBarRenderer != null && _hpBarRenderer.IsLoaded)
        {
            var barX = orbX + (80 - _hpBarRenderer.Width) / 2;
            var barY = orbY + (80 - _hpBarRenderer.Height) / 2;
            _hpBarRenderer.Draw(spriteBatch, barX, barY);
            DrawStaminaBar(spriteBatch, pixel, barX, barY, _hpBarRenderer.Width, _hpBarRenderer.Height);
        }
        else
        {
            DrawCircle(spriteBatch, pixel, orbX + 40, orbY + 40, 40, new Color(180, 150, 80), 3);
            DrawFilledCircle(spriteBatch, pixel, orbX + 40, orbY + 40, 37, new Color(40, 10, 10));
        
            float hpPercent = 0f;
            if (_player != null && _player.MaxHitPoints > 0)
                hpPercent = Math.Clamp((float)_player.HitPoints / _player.MaxHitPoints, 0f, 1f);
            
            // The plain fill is a 74-pixel-wide rectangle inset 3 pixels; at 50 percent HP it is
            // 37 pixels tall and ends 3 pixels above the box bottom.
            int fillHeight = (int)(74 * hpPercent);
            int fillY = orbY + 80 - 3 - fillHeight;
            spriteBatch.Draw(pixel, new Rectangle(orbX + 3, fillY, 74, fillHeight), new Color(180, 30, 30, 200));
        }
    }

    /// <summary>
    /// Draws the empty strip in full, then the matching bottom slice of the full strip, so stamina
    /// drains from the top. Example: a 77-pixel strip at 50 percent draws the bottom 38 rows,
    /// source and destination both starting 39 rows down.
    /// </summary>
    private void DrawStaminaBar(SpriteBatch spriteBatch, Texture2D pixel, int hpBarX, int hpBarY, int orbWidth, int orbHeight)
    {
        if (_staminaEmptyTexture == null || _staminaFullTexture == null)
            return;

        var staminaX = hpBarX + 58;
        var staminaY = hpBarY + (24);
        var staminaW = _staminaEmptyTexture.Width;
        var staminaH = _staminaEmptyTexture.Height;

        spriteBatch.Draw(_staminaEmptyTexture,
            new Rectangle(staminaX, staminaY, staminaW, staminaH),
            Color.White);

        var fillH = (int)(staminaH * _staminaPercent);
        if (fillH > 0)
        {
            var srcY = staminaH - fillH;
            var srcRect = new Rectangle(0, srcY, staminaW, fillH);
            var destRect = new Rectangle(staminaX, staminaY + srcY, staminaW, fillH);
            spriteBatch.Draw(_staminaFullTexture, destRect, srcRect, Color.White);
        }
    }

    /// <summary>
    /// Three 12-pixel gold squares: above the orb center and beside its left and right edges.
    /// </summary>
    private void DrawOrbDecorations(SpriteBatch spriteBatch, Texture2D pixel, int orbX, int orbY)
    {
        var gold = new Color(180, 150, 80);
        var topRightSize = 12;
        spriteBatch.Draw(pixel, new Rectangle(orbX + 40 - 6, orbY - 15, topRightSize, topRightSize), gold);
        spriteBatch.Draw(pixel, new Rectangle(orbX - 10, orbY + 40 - 6, topRightSize, topRightSize), gold);
        spriteBatch.Draw(pixel, new Rectangle(orbX + 80 + 2, orbY + 40 - 6, topRightSize, topRightSize), gold);
    }

    /// <summary>
    /// Draws the resize handle with three grip lines, the translucent history box, and the cached
    /// wrapped lines top to bottom, 20 pixels apart.
    /// </summary>
    private void DrawChatHistory(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int hudY, int contentLeftOffset = 0)
    {
        var chatX = contentLeftOffset + 5;
        var chatHeight = _chatHistoryLines * 20;
        var chatY = hudY - chatHeight - 5;
        var handleY = chatY - ResizeHandleHeight;
        var handleColor = _isDraggingChatResize ? new Color(180, 150, 80) : new Color(80, 70, 50);
        spriteBatch.Draw(pixel, new Rectangle(chatX, handleY, ChatHistoryWidth, ResizeHandleHeight), handleColor);
        for (int i = 0; i < 3; i++)
        {
            var gripY = handleY + 1 + i * 2;
            spriteBatch.Draw(pixel, new Rectangle(chatX + ChatHistoryWidth / 2 - 15, gripY, 30, 1), new Color(120, 100, 60));
        }
        spriteBatch.Draw(pixel, new Rectangle(chatX, chatY, ChatHistoryWidth, chatHeight), new Color(0, 0, 0, 150));

        var version = _chatManager.Version;
        // Rebuilds the wrapped lines only when the chat, scroll offset or row count changed. It
        // fetches twice the rows plus the offset, walks from the list's end minus the scroll
        // offset toward the start, and adds each message's wrapped lines last-first until the rows
        // are full.
        if (version != _cachedChatVersion || _chatScrollOffset != _cachedChatScrollOffset || _chatHistoryLines != _cachedChatHistoryLines)
        {
            _cachedChatVersion = version;
            _cachedChatScrollOffset = _chatScrollOffset;
            _cachedChatHistoryLines = _chatHistoryLines;
            _cachedChatVisualLines.Clear();

            // 490 pixels leaves a 5-pixel inset on each side of the 500-pixel box; each message
            // wraps to at most 2 lines.
            var wrapWidth = 490;
            var logicalLinesNeeded = _chatHistoryLines * 2 + _chatScrollOffset;
            var recentLines = _chatManager.GetRecentLines(logicalLinesNeeded);
            for (int i = recentLines.Count - _chatScrollOffset - 1; i >= 0 && _cachedChatVisualLines.Count < _chatHistoryLines; i--)
            {
                if (i >= 0 && i < recentLines.Count)
                {
                    var line = recentLines[i];
                    // Channels with a configured type color use it; others fall back to the
                    // message's own color.
                    var channelColor = GetChannelColor(line.Channel) ?? GetChatColor(line.Color);
                    var rawText = $"[{ChatManager.GetChannelName(line.Channel)}] {line.From}: {line.Message}";
                    var wrappedLines = WrapText(font, rawText, wrapWidth, 2);
                    for (int w = wrappedLines.Count - 1; w >= 0 && _cachedChatVisualLines.Count < _chatHistoryLines; w--)
                        _cachedChatVisualLines.Add((wrappedLines[w], channelColor));
                }
            }
            // Lines were gathered newest first, so reversing puts them in reading order with the
            // newest at the bottom.
            _cachedChatVisualLines.Reverse();
        }

        int chatLineY = chatY;
        for (int i = 0; i < _cachedChatVisualLines.Count; i++)
        {
            var (text, textColor) = _cachedChatVisualLines[i];
            font.DrawText(spriteBatch, text, new Vector2(chatX + 5, chatLineY), textColor);
            chatLineY += 20;
        }
    }

    /// <summary>
    /// Seven chat modes map to color slots 0 to 6; any other mode returns null so the caller uses
    /// the message color.
    /// </summary>
    private Color? GetChannelColor(MsgMessage.ChatMode channel)
    {
        int index = channel switch
        {
            MsgMessage.ChatMode.Talk => 0,
            MsgMessage.ChatMode.Guild => 1,
            MsgMessage.ChatMode.Team => 2,
            MsgMessage.ChatMode.Whisper => 3,
            MsgMessage.ChatMode.Clan => 4,
            MsgMessage.ChatMode.Friend => 5,
            MsgMessage.ChatMode.World => 6,
            _ => -1
        };
        if (index >= 0 && index < _chatTypeColors.Length)
            return _chatTypeColors[index];
        return null;
    }

    private List<string> WrapText(FontStashSharp.SpriteFontBase font, string text, int maxWidth, int maxLines)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            result.Add("");
            return result;
        }
        
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        var words = text.Split(' ');
        var currentLine = "";
        
        foreach (var word in words)
        {
            var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
            var size = font.MeasureString(testLine);
            
            if (size.X > maxWidth && !string.IsNullOrEmpty(currentLine))
            {
                result.Add(currentLine);
                currentLine = word;
                
                if (result.Count >= maxLines)
                {
                    var lastLine = result[result.Count - 1];
                    // Trimming stops at 3 characters even if the text still overflows.
                    while (font.MeasureString(lastLine + "...").X > maxWidth && lastLine.Length > 3)
                    {
                        lastLine = lastLine.Substring(0, lastLine.Length - 1);
                    }
                    result[result.Count - 1] = lastLine + "...";
                    return result;
                }
            }
            else
            {
                currentLine = testLine;
            }
        }
        
        if (!string.IsNullOrEmpty(currentLine))
        {
            if (result.Count < maxLines)
            {
                result.Add(currentLine);
            }
            else
            {
                var lastLine = result[result.Count - 1] + " " + currentLine;
                while (font.MeasureString(lastLine + "...").X > maxWidth && lastLine.Length > 3)
                {
                    lastLine = lastLine.Substring(0, lastLine.Length - 1);
                }
                result[result.Count - 1] = lastLine + "...";
            }
        }
        
        return result;
    }

    /// <summary>
    /// Message colors for channels with no configured type color; unknown values fall back to
    /// white.
    /// </summary>
    private Color GetChatColor(MsgMessage.MsgColor msgColor)
    {
        return msgColor switch
        {
            MsgMessage.MsgColor.Red => Color.Red,
            MsgMessage.MsgColor.Blue => Color.Blue,
            MsgMessage.MsgColor.Green => Color.LimeGreen,
            MsgMessage.MsgColor.Yellow => Color.Yellow,
            MsgMessage.MsgColor.Orange => Color.Orange,
            MsgMessage.MsgColor.Purple => Color.Purple,
            MsgMessage.MsgColor.Cyan => Color.Cyan,
            MsgMessage.MsgColor.White => Color.White,
            _ => Color.White
        };
    }

    /// <summary>
    /// Draws the To: field, brighter while focused, with the target name shortened to fit 10 pixels
    /// inside the width; an empty name shows a grey To: placeholder.
    /// </summary>
    private void DrawChatTarget(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int x, int y)
    {
        var targetWidth = _chatTargetTexture?.Width ?? 80;
        var targetHeight = _chatTargetTexture?.Height ?? ChatInputHeight;
        
        if (_chatTargetTexture != null)
        {
            var tint = _chatTargetActive ? Color.White : new Color(200, 200, 200);
            spriteBatch.Draw(_chatTargetTexture, new Rectangle(x, y, targetWidth, targetHeight), tint);
        }
        else
        {
            var bgColor = _chatTargetActive ? new Color(60, 55, 45) : new Color(40, 35, 25);
            spriteBatch.Draw(pixel, new Rectangle(x, y, targetWidth, targetHeight), bgColor);
            
            var borderColor = _chatTargetActive ? new Color(180, 150, 80) : new Color(100, 90, 70);
            spriteBatch.Draw(pixel, new Rectangle(x, y, targetWidth, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y + targetHeight - 1, targetWidth, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, targetHeight), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x + targetWidth - 1, y, 1, targetHeight), borderColor);
        }

        var displayTarget = _chatTarget;
        var size = font.MeasureString(displayTarget);
        // Characters drop from the end until the shortened name plus "..." fits; the ellipsis is
        // added only when something was removed.
        while (size.X > targetWidth - 10 && displayTarget.Length > 0)
        {
            displayTarget = displayTarget.Substring(0, displayTarget.Length - 1);
            size = font.MeasureString(displayTarget + "...");
        }
        if (displayTarget.Length < _chatTarget.Length)
            displayTarget += "...";

        var textY = y + (targetHeight - (int)size.Y) / 2;
        if (!string.IsNullOrEmpty(displayTarget))
        {
            font.DrawText(spriteBatch, displayTarget, new Vector2(x + 5, textY), Color.LightBlue);
        }
        else
        {
            font.DrawText(spriteBatch, "To:", new Vector2(x + 5, textY), new Color(100, 100, 100));
        }
    }

    /// <summary>
    /// Shows the selected channel name centered in gold on the channel button.
    /// </summary>
    private void DrawChannelSelector(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int x, int y)
    {
        var buttonWidth = _buttonSmallTexture?.Width ?? 60;
        var buttonHeight = _buttonSmallTexture?.Height ?? ChatInputHeight;
        
        if (_buttonSmallTexture != null)
        {
            spriteBatch.Draw(_buttonSmallTexture, new Rectangle(x, y, buttonWidth, buttonHeight), Color.White);
        }
        else
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, buttonWidth, buttonHeight), new Color(50, 45, 35));
            spriteBatch.Draw(pixel, new Rectangle(x, y, buttonWidth, 1), new Color(100, 90, 70));
            spriteBatch.Draw(pixel, new Rectangle(x, y + buttonHeight - 1, buttonWidth, 1), new Color(100, 90, 70));
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, buttonHeight), new Color(100, 90, 70));
            spriteBatch.Draw(pixel, new Rectangle(x + buttonWidth - 1, y, 1, buttonHeight), new Color(100, 90, 70));
        }

        var channelName = ChatManager.GetChannelName(_chatManager.SelectedChannel);
        var size = font.MeasureString(channelName);
        var textX = x + (buttonWidth - (int)size.X) / 2;
        var textY = y + (buttonHeight - (int)size.Y) / 2;
        font.DrawText(spriteBatch, channelName, new Vector2(textX, textY), Color.Gold);
    }

    /// <summary>
    /// Draws the input box, brighter while focused, showing only the last 50 characters so the end
    /// of the message stays visible, a caret after that text when the blink is on, and a hint when
    /// unfocused and empty.
    /// </summary>
    private void DrawChatInput(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int x, int y)
    {
        if (_chatInputTexture != null)
        {
            var tint = _chatActive ? Color.White : new Color(200, 200, 200);
            spriteBatch.Draw(_chatInputTexture, new Rectangle(x, y, NewChatInputWidth, NewChatInputHeight), tint);
        }
        else
        {
            var bgColor = _chatActive ? new Color(60, 55, 45) : new Color(40, 35, 25);
            spriteBatch.Draw(pixel, new Rectangle(x, y, ChatInputWidth, ChatInputHeight), bgColor);
            
            var borderColor = _chatActive ? new Color(180, 150, 80) : new Color(100, 90, 70);
            spriteBatch.Draw(pixel, new Rectangle(x, y, ChatInputWidth, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y + ChatInputHeight - 1, ChatInputWidth, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, ChatInputHeight), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(x + ChatInputWidth - 1, y, 1, ChatInputHeight), borderColor);
        }

        var inputText = _chatInput.ToString();
        if (inputText.Length > 50)
            inputText = inputText.Substring(inputText.Length - 50);
        var textY = _chatInputTexture != null ? y + 10 : y + 5;
        font.DrawText(spriteBatch, inputText, new Vector2(x + 8, textY), Color.White);
        if (_chatActive && _caretVisible)
        {
            var textSize = font.MeasureString(inputText);
            // The caret follows the drawn tail, not the full message.
            var caretX = x + 8 + (int)textSize.X;
            var caretH = _chatInputTexture != null ? 24 : 14;
            spriteBatch.Draw(pixel, new Rectangle(caretX, y + 4, 1, caretH), Color.White);
        }

        if (!_chatActive && _chatInput.Length == 0)
        {
            var hintY = _chatInputTexture != null ? y + 10 : y + 5;
            font.DrawText(spriteBatch, "Press Enter to chat...", new Vector2(x + 8, hintY), new Color(100, 100, 100));
        }
    }

    /// <summary>
    /// A small button with centered gold text; the texture's width replaces the given width when it
    /// is loaded.
    /// </summary>
    private void DrawSmallButton(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int x, int y, int width, string text, Color bgColor)
    {
        var size = _buttonSmallTexture?.Width ?? width;
        var height = _buttonSmallTexture?.Height ?? ChatInputHeight;
        
        if (_buttonSmallTexture != null)
        {
            spriteBatch.Draw(_buttonSmallTexture, new Rectangle(x, y, size, height), Color.White);
        }
        else
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, size, height), bgColor);
            spriteBatch.Draw(pixel, new Rectangle(x, y, size, 1), new Color(100, 90, 70));
            spriteBatch.Draw(pixel, new Rectangle(x, y + height - 1, size, 1), new Color(100, 90, 70));
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, height), new Color(100, 90, 70));
            spriteBatch.Draw(pixel, new Rectangle(x + size - 1, y, 1, height), new Color(100, 90, 70));
        }

        var textSize = font.MeasureString(text);
        var textX = x + (size - (int)textSize.X) / 2;
        var textY = y + (height - (int)textSize.Y) / 2;
        font.DrawText(spriteBatch, text, new Vector2(textX, textY), Color.Gold);
    }

    /// <summary>
    /// Lays out both rows from one start point; the Capture entry is drawn with the current PK mode
    /// name instead.
    /// </summary>
    private void DrawButtonGrid(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int startX, int startY)
    {
        var buttonWidth = _menuButtonTexture != null ? NewButtonWidth : ButtonWidth;
        var buttonHeight = _menuButtonTexture != null ? NewButtonHeight : ButtonHeight;
        for (int i = 0; i < _topRowButtons.Length; i++)
        {
            var x = startX + i * (buttonWidth + ButtonSpacing);
            var text = _topRowButtons[i];
            if (text == "Capture") text = GetPKModeName(_currentPKMode);
            DrawMenuButton(spriteBatch, pixel, font, x, startY, text);
        }

        var bottomY = startY + buttonHeight + ButtonSpacing;
        for (int i = 0; i < _bottomRowButtons.Length; i++)
        {
            var x = startX + i * (buttonWidth + ButtonSpacing);
            DrawMenuButton(spriteBatch, pixel, font, x, bottomY, _bottomRowButtons[i]);
        }
    }

    /// <summary>
    /// Texture buttons are 100 by 29, and pixel buttons 50 by 20 with a lighter upper half and a
    /// bevel; text is centered either way.
    /// </summary>
    private void DrawMenuButton(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int x, int y, string text)
    {
        if (_menuButtonTexture != null)
        {
            spriteBatch.Draw(_menuButtonTexture, new Rectangle(x, y, NewButtonWidth, NewButtonHeight), Color.White);
            
            var textSize = font.MeasureString(text);
            var textX = x + (int)((NewButtonWidth - textSize.X) / 2);
            var textY = y + (int)((NewButtonHeight - textSize.Y) / 2);
            font.DrawText(spriteBatch, text, new Vector2(textX, textY), new Color(220, 200, 150));
        }
        else
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, ButtonWidth, ButtonHeight), new Color(50, 45, 35));
            spriteBatch.Draw(pixel, new Rectangle(x, y, ButtonWidth, 10), new Color(70, 60, 45));
            spriteBatch.Draw(pixel, new Rectangle(x, y, ButtonWidth, 1), new Color(120, 100, 60));
            spriteBatch.Draw(pixel, new Rectangle(x, y + ButtonHeight - 1, ButtonWidth, 1), new Color(40, 35, 25));
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, ButtonHeight), new Color(120, 100, 60));
            spriteBatch.Draw(pixel, new Rectangle(x + ButtonWidth - 1, y, 1, ButtonHeight), new Color(40, 35, 25));

            var textSize = font.MeasureString(text);
            var textX = x + (int)((50 - textSize.X) / 2);
            var textY = y + (int)((20 - textSize.Y) / 2);
            font.DrawText(spriteBatch, text, new Vector2(textX, textY), new Color(220, 200, 150));
        }
    }

    /// <summary>
    /// Draws all twelve slots in a row, then, while dragging, a second copy of the pressed slot
    /// centered on the pointer so it appears above the row.
    /// </summary>
    private void DrawHotkeyBar(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int startX, int y)
    {
        for (int i = 0; i < _hotkeyLabels.Length; i++)
        {
            DrawHotkeySlot(spriteBatch, pixel, font, i, startX + i * (36 + 2), y);
        }

        if (_hotkeyDragging && _hotkeyPressedSlot >= 0)
            DrawHotkeySlot(spriteBatch, pixel, font, _hotkeyPressedSlot, _hotkeyDragPosition.X - 18, _hotkeyDragPosition.Y - 18);
    }

    /// <summary>
    /// Draws one slot frame and its content: a skill icon or three-letter abbreviation with
    /// cooldown shade, an item icon with owned count, or for an empty slot its key name.
    /// </summary>
    private void DrawHotkeySlot(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int i, int x, int y)
    { 
        if (_hotkeyTexture != null && !_hotkeyTexture.IsDisposed) spriteBatch.Draw(_hotkeyTexture, new Rectangle(x, y, 36, 36), Color.White);
        else
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, 36, 36), new Color(40, 35, 25));
            spriteBatch.Draw(pixel, new Rectangle(x, y, 36, 1), new Color(80, 70, 50));
            spriteBatch.Draw(pixel, new Rectangle(x, y + 36 - 1, 36, 1), new Color(80, 70, 50));
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, 36), new Color(80, 70, 50));
            spriteBatch.Draw(pixel, new Rectangle(x + 36 - 1, y, 1, 36), new Color(80, 70, 50));
        }

        var slot = _hotkeySlots[i];
        // Content is inset 3 pixels when the frame texture exists.
        int inset = _hotkeyTexture != null ? 3 : 0;
        if (slot != null && slot.IsSkill)
        {
            var skill = slot.Skill;
            bool drawnIcon = false;
            if (_skillIconLoader != null)
            {
                var iconTex = _skillIconLoader.GetIcon((uint)skill.Data.ID) as Texture2D;
                if (iconTex != null)
                {
                    spriteBatch.Draw(iconTex, new Rectangle(x + inset, y + inset, 36 - inset * 2, 36 - inset * 2), Color.White);
                    drawnIcon = true;
                }
            }
            if (!drawnIcon)
            {
                    var sName = skill.Data.Name;
                    // The abbreviation is rebuilt only when the slot's skill name changes.
                    if (_cachedSkillAbbrName[i] != sName)
                    {
                        _cachedSkillAbbrName[i] = sName;
                        _cachedSkillAbbr[i] = sName.Length > 3 ? sName.Substring(0, 3) : sName;
                    }
                    var labelStr = _cachedSkillAbbr[i];
                var labelSize = font.MeasureString(labelStr);
                font.DrawText(spriteBatch, labelStr, new Vector2(x + (36 - labelSize.X) / 2, y + (36 - labelSize.Y) / 2), Color.White);
            }

            var key = _hotkeyLabels[i];
            var keySize = font.MeasureString(key);
            font.DrawText(spriteBatch, key, new Vector2(x + 36 - keySize.X - 1, y + 36 - keySize.Y), new Color(200, 180, 120, 180));

            // The shade covers the part of the cooldown still to run, from the bottom: at
            // CooldownProgress 0.25 it is 27 of the 36 pixels.
            if (skill.IsOnCooldown)
            {
                float ratio = 1f - skill.CooldownProgress;
                int coverH = (int)(36 * ratio);
                spriteBatch.Draw(pixel, new Rectangle(x, y + 36 - coverH, 36, coverH), new Color(0, 0, 0, 160));
            }
        }
        else if (slot != null && slot.IsItem)
        {
            // Counts inventory entries with the slot's item ID by scanning the list on every draw;
            // with none owned, the icon is greyed and darkened.
            int ownCount = 0;
            if (_inventory != null)
                foreach (var it in _inventory.Items) if (it.ItemID == slot.ItemID) ownCount++;
            bool hasItem = ownCount > 0;
            var tint = hasItem ? Color.White : new Color(80, 80, 80, 180);

            bool drawnItemIcon = false;
            if (_itemIconLoader != null)
            {
                var itemTex = _itemIconLoader.GetIcon(slot.ItemID, (int)slot.ItemColor) as Texture2D;
                if (itemTex != null)
                {
                    spriteBatch.Draw(itemTex, new Rectangle(x + inset, y + inset, 36 - inset * 2, 36 - inset * 2), tint);
                    drawnItemIcon = true;
                }
            }
            if (!drawnItemIcon)
            {
                var labelStr = "ITM";
                var labelSize = font.MeasureString(labelStr);
                font.DrawText(spriteBatch, labelStr, new Vector2(x + (36 - labelSize.X) / 2, y + (36 - labelSize.Y) / 2), tint);
            }

            if (!hasItem)
                spriteBatch.Draw(pixel, new Rectangle(x, y, 36, 36), new Color(0, 0, 0, 120));

            // The count is hidden when exactly one is owned; zero shows in red and other counts in
            // white, each over a 1-pixel shadow.
            if (ownCount != 1)
            {
                if (_cachedItemCountValue[i] != ownCount)
                {
                    _cachedItemCountValue[i] = ownCount;
                    _cachedItemCountText[i] = ownCount.ToString();
                }
                var countStr = _cachedItemCountText[i];
                var countSize = font.MeasureString(countStr);
                var countColor = hasItem ? Color.White : new Color(200, 60, 60);
                font.DrawText(spriteBatch, countStr, new Vector2(x + 2 + 1, y + 36 - countSize.Y + 1), new Color(0, 0, 0, 200));
                font.DrawText(spriteBatch, countStr, new Vector2(x + 2, y + 36 - countSize.Y), countColor);
            }

            var key = _hotkeyLabels[i];
            var keySize = font.MeasureString(key);
            font.DrawText(spriteBatch, key, new Vector2(x + 36 - keySize.X - 1, y + 36 - keySize.Y), new Color(200, 180, 120, 180));
        }
        else
        {
            var labelStr = _hotkeyLabels[i];
            var labelSize = font.MeasureString(labelStr);
            font.DrawText(spriteBatch, labelStr, new Vector2(x + (36 - labelSize.X) / 2, y + (36 - labelSize.Y) / 2), new Color(100, 90, 70));
        }
    }

    /// <summary>
    /// Draws the settings window: title bar, close button, one row per chat type with a swatch,
    /// color name and Change button, and, when a row is selected, the 16-color palette in two rows
    /// of eight. Positions must match HandleChatSettingsClick.
    /// </summary>
    private void DrawChatSettings(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, FontStashSharp.SpriteFontBase smallFont, int screenWidth, int screenHeight)
    {
        var chatSettingsX = ChatSettingsBounds.X;
        var chatSettingsY = ChatSettingsBounds.Y;
        spriteBatch.Draw(pixel, new Rectangle(chatSettingsX, chatSettingsY, ChatSettingsWidth, ChatSettingsHeight), new Color(30, 25, 20, 245));
        spriteBatch.Draw(pixel, new Rectangle(chatSettingsX, chatSettingsY, ChatSettingsWidth, 2), new Color(180, 150, 80));
        spriteBatch.Draw(pixel, new Rectangle(chatSettingsX, chatSettingsY + ChatSettingsHeight - 2, ChatSettingsWidth, 2), new Color(100, 80, 40));
        spriteBatch.Draw(pixel, new Rectangle(chatSettingsX, chatSettingsY, 2, ChatSettingsHeight), new Color(180, 150, 80));
        spriteBatch.Draw(pixel, new Rectangle(chatSettingsX + ChatSettingsWidth - 2, chatSettingsY, 2, ChatSettingsHeight), new Color(100, 80, 40));

        spriteBatch.Draw(pixel, new Rectangle(chatSettingsX + 2, chatSettingsY + 2, ChatSettingsWidth - 4, 24), new Color(50, 45, 35));
        font.DrawText(spriteBatch, "Chat Color Settings", new Vector2(chatSettingsX + 10, chatSettingsY + 6), Color.Gold);

        var btnX = chatSettingsX + ChatSettingsWidth - 22;
        var btnY = chatSettingsY + 5;
        spriteBatch.Draw(pixel, new Rectangle(btnX, btnY, 16, 16), new Color(100, 40, 40));
        smallFont.DrawText(spriteBatch, "X", new Vector2(btnX + 4, btnY + 2), Color.White);

        // Rows start 35 pixels below the top and are 26 apart, so the eight rows end 243 pixels
        // down and the palette grid begins 28 pixels below that.
        var lineY = chatSettingsY + 35;
        var lineH = 26;
        var colLabelX = 80;
        var colBoxX = chatSettingsX + colLabelX + 20;
        var boxW = 60;
        var boxH = 20;

        for (int i = 0; i < ChatTypeNames.Length; i++)
        {
            var y = lineY + i * lineH;
            font.DrawText(spriteBatch, ChatTypeNames[i], new Vector2(chatSettingsX + 15, y + 4), new Color(200, 180, 140));

            var boxX = colBoxX;
            var typeColor = _chatTypeColors[i];
            var isSelected = _selectedColorIndex == i;
            spriteBatch.Draw(pixel, new Rectangle(boxX, y + 2, boxW, boxH), typeColor);
            var borderColor = isSelected ? Color.Gold : new Color(80, 70, 50);
            spriteBatch.Draw(pixel, new Rectangle(boxX, y + 2, boxW, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(boxX, y + 2 + boxH - 1, boxW, 1), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(boxX, y + 2, 1, boxH), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(boxX + boxW - 1, y + 2, 1, boxH), borderColor);

            var colorName = GetColorName(typeColor);
            smallFont.DrawText(spriteBatch, colorName, new Vector2(boxX + boxW + 10, y + 5), new Color(150, 140, 120));

            var changeBtnX = chatSettingsX + ChatSettingsWidth - 60;
            spriteBatch.Draw(pixel, new Rectangle(changeBtnX, y + 2, 45, boxH), new Color(60, 50, 40));
            smallFont.DrawText(spriteBatch, "Change", new Vector2(changeBtnX + 3, y + 5), Color.White);
        }

        if (_selectedColorIndex >= 0)
        {
            var paletteY = lineY + ChatTypeNames.Length * lineH + 10;
            var paletteX = chatSettingsX + MaxChatHistoryLines;
            var cs = 28;
            var gap = 4;
            var cols = 8;
            var paletteW = cols * (cs + gap);
            var paletteH = 2 * (cs + gap) + 10;
            spriteBatch.Draw(pixel, new Rectangle(paletteX - 5, paletteY - 5, paletteW + 10, paletteH), new Color(20, 18, 15));
            smallFont.DrawText(spriteBatch, "Select color for " + ChatTypeNames[_selectedColorIndex] + ":", new Vector2(paletteX, paletteY - 2), Color.Gold);
            paletteY += 18;
            for (int i = 0; i < ColorPalette.Length; i++)
            {
                var col = i % cols;
                var row = i / cols;
                var cx = paletteX + col * (cs + gap);
                var cy = paletteY + row * (cs + gap);
                spriteBatch.Draw(pixel, new Rectangle(cx, cy, cs, cs), ColorPalette[i]);
                spriteBatch.Draw(pixel, new Rectangle(cx, cy, cs, 1), new Color(100, 90, 70));
                spriteBatch.Draw(pixel, new Rectangle(cx, cy + cs - 1, cs, 1), new Color(100, 90, 70));
                spriteBatch.Draw(pixel, new Rectangle(cx, cy, 1, cs), new Color(100, 90, 70));
                spriteBatch.Draw(pixel, new Rectangle(cx + cs - 1, cy, 1, cs), new Color(100, 90, 70));
            }
        }

        smallFont.DrawText(spriteBatch, "Click color box or Change to select, then pick from palette", new Vector2(chatSettingsX + 15, chatSettingsY + ChatSettingsHeight - 22), new Color(100, 90, 70));
    }

    /// <summary>
    /// Names only the default type colors; other swatches, such as Red, are labeled Custom.
    /// </summary>
    private static string GetColorName(Color color)
    {
        if (color == Color.White) return "White";
        if (color == Color.Yellow) return "Yellow";
        if (color == Color.LimeGreen) return "Green";
        if (color == Color.Purple) return "Purple";
        if (color == Color.Cyan) return "Cyan";
        if (color.R == 255 && color.G == 165 && color.B == 0) return "Orange";
        if (color.R == 255 && color.G == 215 && color.B == 0) return "Gold";
        if (color.R == 200 && color.G == 200 && color.B == 200) return "Gray";
        return "Custom";
    }

    /// <summary>
    /// Draws a filled disc with a ring outline and two lines of text in one color, all offset from
    /// x and y.
    /// </summary>
    private void DrawLogo(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, int x, int y)
    {
        DrawFilledCircle(spriteBatch, pixel, x + 40, y + 30, 35, new Color(30, 40, 60));
        DrawCircle(spriteBatch, pixel, x + 40, y + 30, 35, new Color(100, 150, 180), 2);
        
        font.DrawText(spriteBatch, "Forge", new Vector2(x + 20, y + 20), new Color(150, 200, 220));
        font.DrawText(spriteBatch, "Conquer", new Vector2(x + 10, y + 35), new Color(150, 200, 220));
    }

    /// <summary>
    /// Approximates a ring with 72 squares of the given thickness, one every 5 degrees.
    /// </summary>
    private void DrawCircle(SpriteBatch spriteBatch, Texture2D pixel, int centerX, int centerY, int radius, Color color, int thickness)
    {
        for (int angle = 0; angle < 360; angle += 5)
        {
            double radians = angle * Math.PI / 180;
            int x = centerX + (int)(radius * Math.Cos(radians));
            int y = centerY + (int)(radius * Math.Sin(radians));
            spriteBatch.Draw(pixel, new Rectangle(x - thickness / 2, y - thickness / 2, thickness, thickness), color);
        }
    }

    /// <summary>
    /// Fills a disc with one horizontal span per row; each span is twice the floored half-width at
    /// that row.
    /// </summary>
    private void DrawFilledCircle(SpriteBatch spriteBatch, Texture2D pixel, int centerX, int centerY, int radius, Color color)
    {
        for (int y = -radius; y <= radius; y++)
        {
            int width = (int)(Math.Sqrt(radius * radius - y * y)) * 2;
            if (width > 0)
            {
                spriteBatch.Draw(pixel, new Rectangle(centerX - width / 2, centerY + y, width, 1), color);
            }
        }
    }

    /// <summary>
    /// Returns false only for clicks outside the panel; any click inside is consumed. The close
    /// button hides the panel and clears the selection, a swatch or its Change button toggles that
    /// row's selection, and a palette click while a row is selected stores the color, saves the
    /// file and clears the selection.
    /// </summary>
    private bool HandleChatSettingsClick(int mouseX, int mouseY, int screenWidth, int screenHeight)
    {
        var chatSettingsX = ChatSettingsBounds.X;
        var chatSettingsY = ChatSettingsBounds.Y;
        
        if (mouseX < chatSettingsX || mouseX > chatSettingsX + ChatSettingsWidth ||
            mouseY < chatSettingsY || mouseY > chatSettingsY + ChatSettingsHeight)
        {
            return false;
        }

        var btnX = chatSettingsX + ChatSettingsWidth - 22;
        var btnY = chatSettingsY + 5;
        if (mouseX >= btnX && mouseX <= btnX + 16 && mouseY >= btnY && mouseY <= btnY + 16)
        {
            _showChatSettings = false;
            _selectedColorIndex = -1;
            return true;
        }

        var lineY = chatSettingsY + 35;
        var lineH = 26;
        var colLabelX = 80;
        var colBoxX = chatSettingsX + colLabelX + 20;
        var boxW = 60;
        var boxH = 20;
        var changeBtnX = chatSettingsX + ChatSettingsWidth - 60;

        for (int i = 0; i < ChatTypeNames.Length; i++)
        {
            var y = lineY + i * lineH;
            if (mouseX >= colBoxX && mouseX <= colBoxX + boxW && mouseY >= y + 2 && mouseY <= y + 2 + boxH)
            {
                // Clicking the selected row again closes the palette.
                _selectedColorIndex = _selectedColorIndex == i ? -1 : i;
                return true;
            }
            if (mouseX >= changeBtnX && mouseX <= changeBtnX + 45 && mouseY >= y + 2 && mouseY <= y + 2 + boxH)
            {
                _selectedColorIndex = _selectedColorIndex == i ? -1 : i;
                return true;
            }
        }

        if (_selectedColorIndex >= 0)
        {
            var paletteY = lineY + ChatTypeNames.Length * lineH + 10 + 18;
            var paletteX = chatSettingsX + MaxChatHistoryLines;
            var cs = 28;
            var gap = 4;
            var cols = 8;
            for (int i = 0; i < ColorPalette.Length; i++)
            {
                var col = i % cols;
                var row = i / cols;
                var cx = paletteX + col * (cs + gap);
                var cy = paletteY + row * (cs + gap);
                if (mouseX >= cx && mouseX <= cx + cs && mouseY >= cy && mouseY <= cy + cs)
                {
                    // The pick applies to the selected chat type and is saved at once.
                    _chatTypeColors[_selectedColorIndex] = ColorPalette[i];
                    SaveChatColors();
                    _selectedColorIndex = -1;
                    return true;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Reads chat_colors.json beside the executable as an array of [R, G, B] arrays. It is applied
    /// only when it has one entry per chat type; entries with fewer than three numbers keep their
    /// default, and any read or parse error leaves all defaults.
    /// </summary>
    private void LoadChatColors()
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ChatConfigFileName);
            if (ContentFile.Exists(path))
            {
                var json = ContentFile.ReadAllText(path);
                var data = JsonSerializer.Deserialize<int[][]>(json);
                if (data != null && data.Length == _chatTypeColors.Length)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (data[i].Length >= 3)
                            _chatTypeColors[i] = new Color(data[i][0], data[i][1], data[i][2]);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the colors in the same layout LoadChatColors reads; a write failure is ignored, so
    /// the change then lasts only for the session.
    /// </summary>
    private void SaveChatColors()
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ChatConfigFileName);
            var data = new int[_chatTypeColors.Length][];
            for (int i = 0; i < _chatTypeColors.Length; i++)
            {
                data[i] = new int[] { _chatTypeColors[i].R, _chatTypeColors[i].G, _chatTypeColors[i].B };
            }
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch { }
    }

    /// <summary>
    /// Menu items stack upward from the Capture button, the first mode nearest it. A click on an
    /// item selects it, raises OnPKModeChanged, closes the menu and is consumed; any other click
    /// closes the menu and falls through to the normal click handling.
    /// </summary>
    private bool HandlePKModeMenuClick(int mouseX, int mouseY)
    {
        var buttonWidth = _menuButtonTexture != null ? NewButtonWidth : ButtonWidth;
        var buttonHeight = _menuButtonTexture != null ? NewButtonHeight : ButtonHeight;
        var spacing = 2;
        
        for (int i = 0; i < AvailablePKModes.Length; i++)
        {
            // Item i sits i plus 1 button steps above the button top; with texture buttons each
            // step is 31 pixels, so the fifth item starts 155 pixels up.
            var y = _pkModeMenuY - (i + 1) * (buttonHeight + spacing);
            if (mouseX >= _pkModeMenuX && mouseX <= _pkModeMenuX + buttonWidth && mouseY >= y && mouseY <= y + buttonHeight)
            {
                _currentPKMode = AvailablePKModes[i];
                OnPKModeChanged?.Invoke(_currentPKMode);
                _showPKModeMenu = false;
                return true;
            }
        }
        
        _showPKModeMenu = false;
        return false;
    }

    /// <summary>
    /// Draws the same stacked items as HandlePKModeMenuClick tests, highlighting the current mode.
    /// </summary>
    private void DrawPKModeMenu(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font)
    {
        if (!_showPKModeMenu) return;
        
        var buttonWidth = _menuButtonTexture != null ? NewButtonWidth : ButtonWidth;
        var buttonHeight = _menuButtonTexture != null ? NewButtonHeight : ButtonHeight;
        var spacing = 2;
        
        for (int i = 0; i < AvailablePKModes.Length; i++)
        {
            var y = _pkModeMenuY - (i + 1) * (buttonHeight + spacing);
            var isSelected = AvailablePKModes[i] == _currentPKMode;
            
            if (_menuButtonTexture != null)
            {
                var tint = isSelected ? new Color(255, 220, 150) : Color.White;
                spriteBatch.Draw(_menuButtonTexture, new Rectangle(_pkModeMenuX, y, buttonWidth, buttonHeight), tint);
            }
            else
            {
                var bgColor = isSelected ? new Color(80, 70, 50) : new Color(50, 45, 35);
                spriteBatch.Draw(pixel, new Rectangle(_pkModeMenuX, y, buttonWidth, buttonHeight), bgColor);
                var borderColor = isSelected ? new Color(200, 180, 100) : new Color(100, 90, 70);
                spriteBatch.Draw(pixel, new Rectangle(_pkModeMenuX, y, buttonWidth, 1), borderColor);
                spriteBatch.Draw(pixel, new Rectangle(_pkModeMenuX, y + buttonHeight - 1, buttonWidth, 1), borderColor);
                spriteBatch.Draw(pixel, new Rectangle(_pkModeMenuX, y, 1, buttonHeight), borderColor);
                spriteBatch.Draw(pixel, new Rectangle(_pkModeMenuX + buttonWidth - 1, y, 1, buttonHeight), borderColor);
            }
            
            var text = PKModeNames[i];
            var textSize = font.MeasureString(text);
            var textX = _pkModeMenuX + (buttonWidth - (int)textSize.X) / 2;
            var textY = y + (buttonHeight - (int)textSize.Y) / 2;
            var textColor = isSelected ? Color.Gold : new Color(220, 200, 150);
            font.DrawText(spriteBatch, text, new Vector2(textX, textY), textColor);
        }
    }

    /// <summary>
    /// Forgets the pressed slot and ends any drag without changing slot contents.
    /// </summary>
    public void CancelHotkeyDrag()
    {
        _hotkeyPressedSlot = -1;
        _hotkeyPressedContent = null;
        _hotkeyDragging = false;
    }

    /// <summary>
    /// Pointer handling for the hotkey row, laid out against the given screen size. While a slot is
    /// pressed it takes the pointer and returns true; otherwise it returns true only with
    /// allowStart and a hovered slot. A left press on a filled slot arms a drag, and a right press
    /// reports the hovered slot through activatedSlot.
    /// </summary>
    public bool HandleHotkeyPointer(MouseState mouse, MouseState previous, int width, int height, bool allowStart, out int activatedSlot)
    {
        activatedSlot = -1;
        var hovered = -1;
        for (int i = 0; i < HotkeySlotCount; i++)
        {
            if (GetHotkeySlotBounds(i, width, height).Contains(mouse.Position))
            { hovered = i; break; }
        }

        if (_hotkeyPressedSlot >= 0)
        {
            _hotkeyDragPosition = mouse.Position;
            var delta = mouse.Position - _hotkeyPressPosition;
            // Dragging begins once the pointer moves 4 pixels from the press, a squared length of
            // 16, and then stays on until release.
            _hotkeyDragging = _hotkeyDragging || delta.ToVector2().LengthSquared() >= 16f;
            if (mouse.LeftButton == ButtonState.Released)
            {
                // Dropping a dragged slot anywhere off its own slot empties it, but only if the
                // slot still holds the same content object that was pressed, so a slot reassigned
                // during the drag is kept.
                if (_hotkeyDragging && hovered != _hotkeyPressedSlot && _hotkeySlots[_hotkeyPressedSlot] == _hotkeyPressedContent)
                    _hotkeySlots[_hotkeyPressedSlot] = null;
                CancelHotkeyDrag();
            }
            return true;
        }

        if (!allowStart || hovered < 0) return false;
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // Only a filled slot can be pressed for dragging.
            var content = _hotkeySlots[hovered];
            if (content != null)
            {
                _hotkeyPressedSlot = hovered;
                _hotkeyPressedContent = content;
                _hotkeyPressPosition = _hotkeyDragPosition = mouse.Position;
            }
        }
        // Right-click activation does not need a filled slot; the caller receives the hovered
        // index either way.
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton == ButtonState.Released)
            activatedSlot = hovered;
        return true;
    }

    /// <summary>
    /// Starts the asynchronous path: creates the HP bar renderer in prepared mode and a
    /// HudTexturePreparation for the content folder. It does nothing once initialized, disposed or
    /// already started.
    /// </summary>
    public void BeginInitialization(string contentPath = null)
    {
        if (_hudDisposed || _hudInitialized || _hudPreparation != null)
        {
            return;
        }

        _hpBarRenderer = new HPBarRenderer(_game.GraphicsDevice);
        _hpBarRenderer.BeginPreparedContent();
        _hudPreparation = new HudTexturePreparation(
            contentPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"),
            null,
            null);
    }

    /// <summary>
    /// Called repeatedly until it returns true. Each call publishes at most one prepared asset and
    /// returns false; once preparation has finished, it logs any failure, releases the preparation,
    /// hooks text input and marks the HUD initialized. If the preparation reports it is no longer
    /// current, everything is torn down and true is returned.
    /// </summary>
    public bool AdvanceInitialization()
    {
        if (_hudDisposed || _hudInitialized)
        {
            return true;
        }

        // Starts preparation with the default content folder if the host never called
        // BeginInitialization.
        BeginInitialization();
        var preparation = _hudPreparation;
        if (!preparation.IsCurrent)
        {
            LogFile.Write("[BottomHud] Initialization canceled because the content provider changed.");
            // DisposeInitialization also sets _hudDisposed, so this HUD does not initialize again
            // after a cancel.
            DisposeInitialization();
            _hpBarRenderer?.Dispose();
            _hpBarRenderer = null;
            return true;
        }

        if (preparation.TryTake(out HudTexturePreparation.Asset asset))
        {
            try
            {
                // Assets are routed by slot: 194 completes the HP bar content, lower slots are HP
                // bar textures, and higher ones are menu textures numbered from 195. Example: slot
                // 195 becomes menu index 0, the main menu image, and slot 206 index 11, the hotkey
                // frame.
                if (asset.Slot == 194)
                {
                    _hpBarRenderer.CompletePreparedContent();
                }
                else
                {
                    Texture2D texture = null;
                    // An asset without pixels publishes as null, leaving that widget on its
                    // pixel-drawn form.
                    if (asset.Pixels != null)
                    {
                        texture = new Texture2D(_game.GraphicsDevice, asset.Width, asset.Height);
                        try
                        {
                            texture.SetData(asset.Pixels);
                        }
                        catch
                        {
                            // A texture whose data cannot be set is disposed before the error
                            // reaches the logging catch below.
                            texture.Dispose();
                            throw;
                        }
                    }

                    if (asset.Slot < 194)
                    {
                        _hpBarRenderer.AdoptPreparedTexture(asset.Slot, texture);
                    }
                    else
                    {
                        AdoptMenuTexture(asset.Slot - 194 - 1, texture);
                    }
                }
            }
            catch (Exception exception)
            {
                LogFile.Write("[BottomHud] Could not publish '" + asset.Name + "': " + exception.Message);
            }
            finally
            {
                // Acknowledge runs even after a failure, so one bad asset does not stall the
                // remaining ones.
                preparation.Acknowledge();
            }
            return false;
        }

        if (!preparation.Completion.IsCompleted)
        {
            return false;
        }

        if (preparation.Completion.IsFaulted)
        {
            LogFile.Write("[BottomHud] Initialization preparation failed: "
                + preparation.Completion.Exception.GetBaseException().Message);
        }
        preparation.Dispose();
        _hudPreparation = null;
        // Text input is hooked only when loading completes, so typing does nothing before then.
        _game.Window.TextInput += OnTextInput;
        _hudInitialized = true;
        return true;
    }

    /// <summary>
    /// Stores a menu texture by index in the same order as HudTexturePreparation.MenuFiles; an
    /// unknown index disposes the texture and throws, which AdvanceInitialization logs.
    /// </summary>
    private void AdoptMenuTexture(int slot, Texture2D texture)
    {
        switch (slot)
        {
            case 0: _menuTexture = texture; break;
            case 1: _menuLeftTexture = texture; break;
            case 2: _menuRightTexture = texture; break;
            case 3: _menuLeftConnector = texture; break;
            case 4: _menuRightConnector = texture; break;
            case 5: _menuButtonTexture = texture; break;
            case 6: _buttonSmallTexture = texture; break;
            case 7: _chatInputTexture = texture; break;
            case 8: _chatTargetTexture = texture; break;
            case 9: _staminaFullTexture = texture; break;
            case 10: _staminaEmptyTexture = texture; break;
            case 11: _hotkeyTexture = texture; break;
            default:
                texture?.Dispose();
                throw new ArgumentOutOfRangeException(nameof(slot));
        }
        if (texture != null)
        {
            LogFile.Write($"[BottomHud] Loaded {HudTexturePreparation.MenuFiles[slot]} texture: {texture.Width}x{texture.Height}");
        }
    }

    /// <summary>
    /// Runs once: marks the HUD disposed, disposes any pending preparation, and disposes and clears
    /// every menu texture, leaving widgets in their pixel-drawn form.
    /// </summary>
    private void DisposeInitialization()
    {
        if (_hudDisposed)
        {
            return;
        }

        _hudDisposed = true;
        _hudPreparation?.Dispose();
        _hudPreparation = null;
        foreach (var texture in new[]
        {
            _menuTexture, _menuLeftTexture, _menuRightTexture, _menuLeftConnector,
            _menuRightConnector, _menuButtonTexture, _buttonSmallTexture,
            _chatInputTexture, _chatTargetTexture, _staminaFullTexture,
            _staminaEmptyTexture, _hotkeyTexture
        })
        {
            texture?.Dispose();
        }
        _menuTexture = _menuLeftTexture = _menuRightTexture = null;
        _menuLeftConnector = _menuRightConnector = null;
        _menuButtonTexture = _buttonSmallTexture = _chatInputTexture = _chatTargetTexture = null;
        _staminaFullTexture = _staminaEmptyTexture = _hotkeyTexture = null;
    }

    /// <summary>
    /// The HUD always reports itself visible to the UI system.
    /// </summary>
    bool IUiSurface.UiVisible => true;

    /// <summary>
    /// The surface covers the HUD plus the chat history above it, with 12 extra pixels of height.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new Rectangle((_game.GraphicsDevice.Viewport.Width - Math.Min(_game.GraphicsDevice.Viewport.Width, MaxHudContentWidth)) / 2 + _uiOffset.X,
        _game.GraphicsDevice.Viewport.Height - GetHudHeight() - _chatHistoryLines * 20 - 12 + _uiOffset.Y,
        Math.Min(_game.GraphicsDevice.Viewport.Width, MaxHudContentWidth), GetHudHeight() + _chatHistoryLines * 20 + 12);
    /// <summary>
    /// Drag handle for the whole HUD: an 8-pixel strip along the HUD top, starting 12 pixels right
    /// of the chat history column and ending 12 pixels before the right edge, at least 20 pixels
    /// wide.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + ChatHistoryWidth + 12, _game.GraphicsDevice.Viewport.Height - GetHudHeight() + _uiOffset.Y,
        Math.Max(20, ((IUiSurface)this).UiBounds.Width - ChatHistoryWidth - 24), 8);
    /// <summary>
    /// Moving adds to _uiOffset, which every layout calculation reads, so the whole HUD follows.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _uiOffset += d;
    /// <summary>
    /// Hit testing uses the same union of areas as IsMouseOver.
    /// </summary>
    bool IUiSurface.UiHitTest(Point point) => IsMouseOver(point.X, point.Y);
}
