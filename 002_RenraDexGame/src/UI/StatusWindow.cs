/*
 * Runs a draggable two-tab character window: the Character tab shows equipment slots, a rendered
 * character preview, meters and stats, and the Skills tab pages through weapon proficiencies and
 * spells. Owners push data in through the Set, Add and Initialize methods. Update polls the mouse
 * once per frame and turns press edges into clicks, drags, scrolls and hover state, and Draw then
 * paints from that same state. Hit-testing and drawing share the same rectangle helpers, so
 * changing a helper moves both the hit area and the drawing. Attribute points and unequips are
 * only requested, by packet or event, and RenderCharacterPreview must run before Draw to fill the
 * preview texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Rendering;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;
using WeaponCategory = RenraDex.Core.Models.Skills.WeaponCategory;
using CharacterClass = RenraDex.Core.Models.Entities.CharacterClass;

namespace RenraDex.Game.UI;

/// <summary>
/// Character/Status window with tabbed interface.
/// The Character tab shows equipment, the character preview, HP/MP, attributes,
/// combat stats and profile. The Skills tab lists weapon proficiencies and spells.
/// Opens with Character tab active. Tabs: Character, Skills.
/// </summary>
public class StatusWindow : IUiSurface
{
    /// <summary>
    /// Used for its GraphicsDevice: the viewport bounds the window, drag and tooltip clamps, and
    /// the device is handed to the quality effect loader when an ANI icon initializer runs.
    /// </summary>
    private readonly Game1 _game;
    private readonly Theme _theme;
    /// <summary>
    /// Gates Update after the quality-effect tick, all of Draw and IsMouseOver; it changes only
    /// through Toggle, Show, Close and the close button.
    /// </summary>
    private bool _isVisible;
    /// <summary>
    /// Decides which click handlers and which draw path run; only a tab button changes it, and that
    /// also clears every hover and tooltip field.
    /// </summary>
    private StatusTab _currentTab = StatusTab.Character;

    // Player reference for attribute allocation and character preview
    private Player? _player;

    // Network manager for sending packets
    private RenraDex.Core.Network.Connection.NetworkManager? _networkManager;

    // Modern skill manager reference (authoritative P0 skill data source)
    private SkillManager? _skillManager;

    // Currently selected spell ID for skill bar (0 = none)
    private ushort _selectedSpellId = 0;

    // Window dimensions
    private const int WindowWidth = 660;
    /// <summary>
    /// Window size also bounds every clamp, IsMouseOver and the IUiSurface rectangles. Child
    /// rectangles are fixed offsets from _windowX and _windowY, so changing these values resizes
    /// the panel and clamps but does not move its contents.
    /// </summary>
    private const int WindowHeight = 570;
    /// <summary>
    /// Besides button size, 18 is reused as a text-row height and as the drop from a section
    /// heading to its gold rule.
    /// </summary>
    private const int SmallButtonSize = 18;

    // Attribute panel layout
    private const int StatsX = 354;
    /// <summary>
    /// The stats column spans 354 to 638 of the 660-pixel width, leaving the left part for the
    /// equipment slots and preview.
    /// </summary>
    private const int StatsWidth = 284;
    /// <summary>
    /// Attribute rows sit 25 pixels apart from here, at 180, 205, 230 and 255; DrawCharacterStats
    /// and GetAttributeButtonRect both use this spacing, so the plus buttons line up with their
    /// rows.
    /// </summary>
    private const int AttributeStartY = 180;
    /// <summary>
    /// Eight rows of 42 give 336, exactly the list height in GetAbilityListRect; changing either
    /// one breaks the fit of the last row.
    /// </summary>
    private const int AbilityRowHeight = 42;
    /// <summary>
    /// Page size of each ability list: the largest scroll is count minus 8, floored at 0, and the
    /// page buttons move by this many rows.
    /// </summary>
    private const int VisibleAbilityRows = 8;

    /// <summary>
    /// Order here is the tab index used by GetTabRect, HandleClicks and DrawTabStrip; DrawTabStrip
    /// indexes its own icon and label arrays with the same index, so those arrays need an entry for
    /// every tab.
    /// </summary>
    private static readonly StatusTab[] VisibleTabs =
    {
        StatusTab.Character,
        StatusTab.Skills
    };
    /// <summary>
    /// Every slot loop (right-click, tooltip hover and the draw passes) walks this array, so a slot
    /// left out is neither drawn nor clickable. Each entry also needs a case in GetSlotPosition:
    /// two columns of four at x 22 and 274 with rows 74 pixels apart from y 134, and three
    /// accessory slots at y 456; anything else falls to a 48-pixel slot at the window corner.
    /// </summary>
    private static readonly RenraDex.Core.Models.Items.EquipmentSlot[] AllEquipmentSlots = new[]
    {
        RenraDex.Core.Models.Items.EquipmentSlot.Helmet,
        RenraDex.Core.Models.Items.EquipmentSlot.Necklace,
        RenraDex.Core.Models.Items.EquipmentSlot.Ring,
        RenraDex.Core.Models.Items.EquipmentSlot.WeaponR,
        RenraDex.Core.Models.Items.EquipmentSlot.Armor,
        RenraDex.Core.Models.Items.EquipmentSlot.WeaponL,
        RenraDex.Core.Models.Items.EquipmentSlot.Garment,
        RenraDex.Core.Models.Items.EquipmentSlot.TrojanRune,
        RenraDex.Core.Models.Items.EquipmentSlot.WarriorRune,
        RenraDex.Core.Models.Items.EquipmentSlot.Boots,
        RenraDex.Core.Models.Items.EquipmentSlot.Steed
    };

    /// <summary>
    /// Splits the strip evenly: with two tabs, (660 - 32) / 2 = 314, so tab 0 starts at x+16 and
    /// tab 1 at x+330, each 310 wide, leaving a 4-pixel gap between them.
    /// </summary>
    private Rectangle GetTabRect(int index)
    {
        int tabWidth = (WindowWidth - 32) / VisibleTabs.Length;
        return new Rectangle(_windowX + 16 + index * tabWidth, _windowY + 34, tabWidth - 4, 30);
    }

    /// <summary>
    /// The plus button sits flush with the stats column's right edge at x+620 (354 + 284 - 18), on
    /// the same 25-pixel rows the attribute values use.
    /// </summary>
    private Rectangle GetAttributeButtonRect(int index) => new(
        _windowX + StatsX + StatsWidth - SmallButtonSize,
        _windowY + AttributeStartY + index * 25,
        SmallButtonSize,
        SmallButtonSize);

    // Equipment storage for Character tab
    private readonly Dictionary<EquipmentSlot, GameItem> _equipment = new();

    // Event fired when unequip is requested via right-click
    public event Action<GameItem, EquipmentSlot>? OnUnequipRequested;

    // Event fired when a spell is clicked in the Skills tab to select/deselect it
    public event Action<ushort>? OnSpellSelected;
    // Spell and proficiency storage

    private readonly List<Spell> _spells = new();

    // Scroll state per ability list (caps unbounded growth of visible ability rows)
    private int _weaponScroll = 0;
    /// <summary>
    /// Each holds the index of the first visible row; they are clamped again in the tooltip
    /// updates, the magic click handler and DrawAbilityColumn, so a list that shrinks cannot leave
    /// the view past its end.
    /// </summary>
    private int _magicScroll = 0;

    // Sub-tab state
    private SkillSubTab _skillSubTab = SkillSubTab.OneHand;
    /// <summary>
    /// Both sub-tabs are set by casting the clicked button's index, so buttons 0, 1 and 2 must
    /// match the enum values in the same order as the labels in DrawAbilityColumn.
    /// </summary>
    private MagicSubTab _magicSubTab = MagicSubTab.Skill;

    // Mouse state for click detection
    private MouseState _previousMouseState;

    // Tooltip state for equipment and proficiency
    private GameItem? _tooltipItem = null;
    /// <summary>
    /// Tooltip anchors sit 16 pixels below and right of the cursor and are recomputed every Update
    /// while hovering.
    /// </summary>
    private Vector2 _tooltipPosition;
    /// <summary>
    /// Set and cleared together with _tooltipItem, so both always refer to the same slot.
    /// </summary>
    private EquipmentSlot? _hoveredSlot = null;
    /// <summary>
    /// Proficiency and spell hover are reset at the start of their tooltip updates, so they never
    /// outlive the frame in which the cursor leaves a row.
    /// </summary>
    private WeaponProficiency? _hoveredProficiency = null;
    private Vector2 _profTooltipPosition;
    private Spell? _hoveredSpell = null;
    private Vector2 _spellTooltipPosition;

    // Window position and drag state
    private int _windowX = 0;
    /// <summary>
    /// The real starting place, (10, 40), is set on the first visible Update, where the viewport is
    /// read for clamping.
    /// </summary>
    private int _windowY = 0;
    /// <summary>
    /// Set once; Show and Toggle do not reset it, so the window reopens where it was left.
    /// </summary>
    private bool _positionInitialized = false;
    /// <summary>
    /// While true, every frame with the left button held moves the window; it ends as soon as the
    /// button is up.
    /// </summary>
    private bool _isDragging = false;
    /// <summary>
    /// Cursor offset from the window corner at grab time, which keeps the grabbed point under the
    /// cursor while dragging.
    /// </summary>
    private int _dragOffsetX = 0;
    private int _dragOffsetY = 0;

    // Character preview rendering resources
    private RenderTarget2D? _characterPreviewRT;
    /// <summary>
    /// The preview target is 200 by 360; the same values size the render target, its viewport and
    /// the camera frustum's aspect.
    /// </summary>
    private const int PreviewWidth = 200;
    private const int PreviewHeight = 360;
    // Separate UID for initialized preview clone to keep it independent of world player
    private Player? _previewClone;
    private const uint PreviewCloneUID = 0xFFFFFFFEu;
    /// <summary>
    /// Set after any exception while rendering or restoring state; nothing in this class clears it,
    /// so the preview stays off and Draw shows the placeholder icon or whatever texture the target
    /// last held.
    /// </summary>
    private bool _previewRenderingDisabled = false;

    // Icon loader for item icons
    private ItemIconLoader? _iconLoader;

    // Texture loader delegate for icon loading
    private Func<string, Texture2D>? _textureLoader;
    /// <summary>
    /// Either built by InitializeSkillIconLoader or handed in through SetSkillIconLoader; the last
    /// call wins.
    /// </summary>
    private SkillIconLoader? _skillIconLoader;

    // Quality effect animations for equipped items
    private RenraDex.Game.Rendering.QualityEffectLoader? _qualityEffectLoader;

    // Content root path
    private string? _contentRootPath;

    /// <summary>
    /// Only stores the game and theme; player, network, skill and icon sources arrive later through
    /// setters, and until they do Draw shows the loading text or placeholder icons.
    /// </summary>
    public StatusWindow(Game1 game, Theme theme)
    {
        _game = game;
        _theme = theme;
    }

    public bool IsVisible => _isVisible;

    /// <summary>True when the Equipment tab is active and visible.</summary>
    public bool IsEquipmentTabActive => _isVisible && _currentTab == StatusTab.Character;

    /// <summary>True when a GameItem tooltip is being shown (hovering over an equipment slot).</summary>
    public bool IsHoveringItem => _isVisible && _tooltipItem != null;

    /// <summary>
    /// Set the player reference for attribute allocation.
    /// </summary>
    public void SetPlayer(Player player)
    {
        // Stats, meters, attribute points, proficiencies and preview appearance are all read from
        // this object every frame, so replacing it switches the whole window.
        _player = player;
    }

    /// <summary>
    /// Set equipped item for a slot.
    /// </summary>
    public void SetEquipment(EquipmentSlot slot, GameItem item)
    {
        // Overwrites whatever the slot held. Every reader checks for null, so a null stored here
        // behaves as an empty slot for hover, right-click and drawing.
        _equipment[slot] = item;
    }

    /// <summary>
    /// Set the network manager for sending packets.
    /// </summary>
    public void SetNetworkManager(RenraDex.Core.Network.Connection.NetworkManager networkManager)
    {
        // Attribute allocation needs this; until it is set, plus-button clicks send nothing.
        _networkManager = networkManager;
    }

    /// <summary>
    /// Set the skill manager (modern P0 authoritative skill data source).
    /// When set, skill exp/level display comes from SkillManager instead of local _spells list.
    /// </summary>
    public void SetSkillManager(SkillManager skillManager)
    {
        // Once this manager has learned spells, GetFilteredSpells reads from it instead of
        // _spells.
        _skillManager = skillManager;
        // Keeps the highlighted spell in step with selections made elsewhere; this class does not
        // detach the handler, so each call adds a subscription to the manager it is given.
        _skillManager.OnSelectedSpellChanged += OnSkillManagerSelectionChanged;
    }

    /// <summary>Marks the spell of this id (0 for none) as the selected one in the skills tab.</summary>
    public void SetSelectedSpell(ushort spellId) => _selectedSpellId = spellId;

    /// <summary>
    /// Syncs _selectedSpellId when SkillManager fires OnSelectedSpellChanged (e.g. cleared on death).
    /// </summary>
    private void OnSkillManagerSelectionChanged(LearnedSpell? spell)
    {
        // A null spell maps to 0, the no-selection value; unlike a click in the list, this does
        // not raise OnSpellSelected.
        _selectedSpellId = spell?.Data.ID ?? 0;
    }

    /// <summary>
    /// Initialize the icon loader with the ItemType.dat path.
    /// Must be called after GraphicsDevice is available.
    /// </summary>
    /// <param name="itemIconPath">Path to ItemType.dat</param>
    /// <param name="textureLoader">Function to load textures from content path</param>
    public void InitializeIconLoader(string itemIconPath, Func<string, Texture2D> textureLoader)
    {
        // The lambda below reads this field each time a texture is requested, so a later
        // initializer that replaces the field also changes what this loader uses.
        _textureLoader = textureLoader;
        _iconLoader = new ItemIconLoader();
        _iconLoader.Initialize(itemIconPath, path => _textureLoader(path));
        RenraDex.Core.LogFile.Write($"[StatusWindow] Icon loader initialized with {_iconLoader.IconCount} icons");
    }

    /// <summary>
    /// Initialize the icon loader with ANI file format.
    /// Preferred over ItemType.dat when available.
    /// </summary>
    public void InitializeIconLoaderWithAni(string aniFilePath, string contentRoot,
        Func<string, Texture2D> textureLoader)
    {
        // Each initializer replaces the icon loader outright, and both ANI variants also rebuild
        // the quality effect loader.
        _textureLoader = textureLoader;
        _contentRootPath = contentRoot;
        _iconLoader = new ItemIconLoader();
        _iconLoader.InitializeWithAni(aniFilePath, contentRoot, path => textureLoader(path));
        RenraDex.Core.LogFile.Write($"[StatusWindow] Icon loader initialized with ANI file ({_iconLoader.IconCount} mappings)");

        // Initialize quality effect loader for overlays on high-quality items
        if (_game.GraphicsDevice != null)
        {
            // Quality glows exist only when an ANI initializer ran with a graphics device;
            // otherwise DrawEquipmentSlotQualityEffect returns at its first check.
            _qualityEffectLoader = new QualityEffectLoader();
            _qualityEffectLoader.Initialize(_game.GraphicsDevice, contentRoot);
        }
    }

    /// <summary>
    /// Initialize the icon loader with embedded content strings.
    /// </summary>
    public void InitializeIconLoaderWithAniContent(string aniContent, string contentRoot,
        Func<string, Texture2D> textureLoader)
    {
        _textureLoader = textureLoader;
        _contentRootPath = contentRoot;
        _iconLoader = new ItemIconLoader();
        // Same flow as the file-based ANI initializer, but the ANI text is passed in directly.
        _iconLoader.InitializeWithAniContent(aniContent, contentRoot, path => textureLoader(path));
        RenraDex.Core.LogFile.Write($"[StatusWindow] Icon loader initialized from content ({_iconLoader.IconCount} mappings)");

        // Initialize quality effect loader for overlays on high-quality items
        if (_game.GraphicsDevice != null)
        {
            _qualityEffectLoader = new QualityEffectLoader();
            _qualityEffectLoader.Initialize(_game.GraphicsDevice, contentRoot);
        }
    }

    public void InitializeSkillIconLoader(
        string aniFilePath,
        string contentRoot,
        Func<string, Texture2D> textureLoader)
    {
        _skillIconLoader = new SkillIconLoader();
        // The loader's delegate works with object, so the texture is passed as object here and
        // DrawAbilityColumn casts it back with 'as Texture2D', drawing a placeholder when that
        // yields null.
        _skillIconLoader.Initialize(aniFilePath, contentRoot, path => (object)textureLoader(path)!);
        RenraDex.Core.LogFile.Write($"[StatusWindow] Skill icon loader initialized ({_skillIconLoader.MappingCount} mappings)");
    }

    public void SetSkillIconLoader(SkillIconLoader loader)
    {
        // Replaces any loader built by InitializeSkillIconLoader with one built elsewhere.
        _skillIconLoader = loader;
        RenraDex.Core.LogFile.Write($"[StatusWindow] Skill icon loader set ({loader.MappingCount} mappings)");
    }

    /// <summary>
    /// Add or update a spell.
    /// </summary>
    public void AddSpell(Spell spell)
    {
        // Upsert by ID: an existing entry keeps its name, type and costs and only takes the new
        // level and experience, so those other fields stay as they were in the first object added.
        var existing = _spells.FirstOrDefault(s => s.ID == spell.ID);
        if (existing != null)
        {
            existing.Level = spell.Level;
            existing.Experience = spell.Experience;
        }
        else
        {
            _spells.Add(spell);
        }
    }

    /// <summary>
    /// Clear all spells.
    /// </summary>
    public void ClearSpells()
    {
        // Only the local list is cleared; when a SkillManager with learned spells is set, the
        // Skills tab keeps showing the manager's spells.
        _spells.Clear();
    }

    public void Toggle()
    {
        // Flips visibility and plays the matching open or close sound.
        _isVisible = !_isVisible;
        if (_isVisible)
            SoundManager.Instance.PlayWindowOpen();
        else
            SoundManager.Instance.PlayWindowClose();
    }

    public void Show()
    {
        // Plays the open sound even if the window was already showing.
        _isVisible = true;
        SoundManager.Instance.PlayWindowOpen();
    }

    public void Close()
    {
        // Hover fields keep their last values while hidden, because Update returns early;
        // IsHoveringItem and IsEquipmentTabActive both test visibility, so those values are not
        // reported outside.
        _isVisible = false;
        SoundManager.Instance.PlayWindowClose();
    }

    /// <summary>
    /// Clamps window position to keep it fully within screen bounds.
    /// </summary>
    public void ConstrainToScreen(int screenWidth, int screenHeight)
    {
        // Min pulls the window back so its right and bottom edges fit, then Max pins it at 0. With
        // an 800x600 screen X is capped at 140 and Y at 30; on a screen smaller than the window
        // the Min gives a negative number and Max leaves the window at the top-left.
        _windowX = Math.Max(0, Math.Min(_windowX, screenWidth - WindowWidth));
        _windowY = Math.Max(0, Math.Min(_windowY, screenHeight - WindowHeight));
    }

    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;
        // Edges are inclusive on both sides, so the test covers 661 by 571 pixels; it does not
        // include the title cartouche above the panel, unlike UiBounds.
        return mouseX >= _windowX && mouseX <= _windowX + WindowWidth &&
               mouseY >= _windowY && mouseY <= _windowY + WindowHeight;
    }

    public void Update(GameTime gameTime)
    {
        // Quality effect animations advance before the visibility check, so they keep their timing
        // while the window is hidden.
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _qualityEffectLoader?.Update(dt);

        if (!_isVisible) return;

        // Positions are in window client pixels; every hit test compares them against rectangles
        // offset by _windowX and _windowY.
        MouseState mouseState = Mouse.GetState();

        // Use viewport dimensions for proper positioning in modern renderer context
        Viewport viewport = _game.GraphicsDevice.Viewport;
        // The first visible frame places the window near the top-left, then clamps it in case the
        // viewport is smaller than 10 + 660 by 40 + 570.
        if (!_positionInitialized)
        {
            _windowX = 10;
            _windowY = 40;
            _positionInitialized = true;
            ConstrainToScreen(viewport.Width, viewport.Height);
        }

        // Dragging runs before click handling, and the same press still reaches HandleClicks
        // afterwards.
        HandleDragging(mouseState);

        // Edge detection: only the frame where the button goes from released to pressed counts as
        // a click, so holding the button does not repeat it.
        if (mouseState.LeftButton == ButtonState.Pressed &&
            _previousMouseState.LeftButton == ButtonState.Released)
        {
            HandleClicks(mouseState.X, mouseState.Y);
        }

        // Handle right-click for equipment unequip
        if (mouseState.RightButton == ButtonState.Pressed &&
            _previousMouseState.RightButton == ButtonState.Released &&
            _currentTab == StatusTab.Character)
        {
            // Right-click is acted on only in the Character tab, where it asks to unequip the slot
            // under the cursor.
            HandleEquipmentRightClick(mouseState.X, mouseState.Y);
        }

        // Only the Skills tab scrolls, and only on frames where the wheel value changed since the
        // last one.
        if (_currentTab == StatusTab.Skills && mouseState.ScrollWheelValue != _previousMouseState.ScrollWheelValue)
        {
            // The wheel moves one row per changed frame, whatever the size of the delta. Rolling
            // up raises ScrollWheelValue, so previous minus current is negative and clicks is -1,
            // moving the list toward its top; rolling down gives +1.
            int clicks = Math.Sign(_previousMouseState.ScrollWheelValue - mouseState.ScrollWheelValue);
            HandleAbilityScroll(mouseState.X, mouseState.Y, clicks);
        }

        // Update equipment tooltip based on hover
        UpdateEquipmentTooltip(mouseState.X, mouseState.Y);

        // Update proficiency tooltip based on hover
        UpdateProficiencyTooltip(mouseState.X, mouseState.Y);

        // Update spell tooltip based on hover
        UpdateSpellTooltip(mouseState.X, mouseState.Y);

        // Saved last, after every handler has compared against it; Draw uses this state for all
        // hover highlights, so they follow the most recent Update.
        _previousMouseState = mouseState;
    }

    private void HandleDragging(MouseState mouseState)
    {
        // The drag handle is the top 28 pixels of the panel, ending 20 pixels short of the right
        // edge.
        int titleHeight = 28;
        Rectangle titleBar = new(_windowX, _windowY, WindowWidth - 20, titleHeight);

        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // A drag starts only on the press frame and only inside the title bar; once started it
            // continues while the button is held, even if the cursor leaves the bar.
            if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (titleBar.Contains(mouseState.Position))
                {
                    _isDragging = true;
                    _dragOffsetX = mouseState.X - _windowX;
                    _dragOffsetY = mouseState.Y - _windowY;
                }
            }

            if (_isDragging)
            {
                // Moves the corner so the cursor keeps its grab offset.
                _windowX = mouseState.X - _dragOffsetX;
                _windowY = mouseState.Y - _dragOffsetY;

                // Clamp to viewport bounds for consistency with modern renderer
                Viewport viewport = _game.GraphicsDevice.Viewport;
                // Math.Clamp throws when its minimum exceeds its maximum, so the upper bound is
                // floored at 0 for viewports smaller than the window.
                _windowX = Math.Clamp(_windowX, 0, Math.Max(0, viewport.Width - WindowWidth));
                _windowY = Math.Clamp(_windowY, 0, Math.Max(0, viewport.Height - WindowHeight));
            }
        }
        else
        {
            // Releasing the button anywhere ends the drag.
            _isDragging = false;
        }
    }

    /// <summary>
    /// Tested in priority order: close button, then tab buttons, then the active tab's content; the
    /// first hit returns, so one click does one thing.
    /// </summary>
    private void HandleClicks(int mouseX, int mouseY)
    {
        // Close button
        Rectangle closeButton = new(_windowX + WindowWidth - 24, _windowY + 4, 20, 20);
        if (closeButton.Contains(mouseX, mouseY))
        {
            Close();
            return;
        }

        for (var i = 0; i < VisibleTabs.Length; i++)
        {
            if (!GetTabRect(i).Contains(mouseX, mouseY))
                continue;

            // Switching tabs drops every hover field so a tooltip from the old tab is not drawn on
            // the new one.
            _currentTab = VisibleTabs[i];
            _tooltipItem = null;
            _hoveredSlot = null;
            _hoveredProficiency = null;
            _hoveredSpell = null;
            // Re-clamps against the current viewport in case its size changed since the window was
            // placed.
            Viewport viewport = _game.GraphicsDevice.Viewport;
            ConstrainToScreen(viewport.Width, viewport.Height);
            SoundManager.Instance.PlayButtonClick();
            return;
        }

        switch (_currentTab)
        {
            case StatusTab.Character:
                HandleStatusTabClicks(mouseX, mouseY);
                break;
            // Both columns share the Skills tab, so both handlers see the click; their filter,
            // page and row rectangles do not overlap, so at most one of them acts.
            case StatusTab.Skills:
                HandleSkillsTabClicks(mouseX, mouseY);
                HandleMagicTabClicks(mouseX, mouseY);
                break;
        }
    }

    private void HandleStatusTabClicks(int mouseX, int mouseY)
    {
        // Does nothing with no player or no unspent points; the plus buttons are drawn disabled in
        // the same case.
        if (_player == null || _player.AttributePoints == 0) return;

        // Index 0 to 3 follows the row order Strength, Agility, Vitality, Spirit; the matching
        // argument gets 1 and the rest 0, so clicking the third button sends (0, 0, 1, 0), one
        // Vitality point.
        for (int i = 0; i < 4; i++)
        {
            if (!GetAttributeButtonRect(i).Contains(mouseX, mouseY)) continue;
            SendAttributeAllocation(
                i == 0 ? (byte)1 : (byte)0,
                i == 1 ? (byte)1 : (byte)0,
                i == 2 ? (byte)1 : (byte)0,
                i == 3 ? (byte)1 : (byte)0);
            return;
        }
    }

    /// <summary>
    /// Sends MsgAllot packet for attribute allocation.
    /// Server will validate and modify player stats.
    /// </summary>
    private void SendAttributeAllocation(byte str, byte agi, byte vit, byte spi)
    {
        // Repeats the player and points checks, and also needs a network manager.
        if (_networkManager == null || _player == null || _player.AttributePoints == 0)
            return;

        // Don't modify local state - server will validate and send back stat update
        // Just send the allocation request
        var packet = MsgAllot.Create(str, agi, vit, spi);
        _networkManager.SendRaw(packet);
        SoundManager.Instance.PlayButtonClick();
    }

    /// <summary>
    /// Hit-tests the slots in AllEquipmentSlots order and acts on the first square that contains
    /// the cursor.
    /// </summary>
    private void HandleEquipmentRightClick(int mouseX, int mouseY)
    {
        foreach (var slot in AllEquipmentSlots)
        {
            (int slotX, int slotY, int slotSize) = GetSlotPosition(slot);


            Rectangle slotRect = new(_windowX + slotX, _windowY + slotY, slotSize, slotSize);
            if (slotRect.Contains(mouseX, mouseY))
            {
                TryUnequipSlot(slot);
                return;
            }
        }
    }

    /// <summary>
    /// Only raises the event; the slot stays in _equipment until the consumer calls SetEquipment
    /// with new contents.
    /// </summary>
    private void TryUnequipSlot(EquipmentSlot slot)
    {
        // Fire event with item + slot so the consumer can perform the unequip
        if (_equipment.TryGetValue(slot, out var item) && item != null)
        {
            try
            {
                // Any exception thrown by a handler is caught and discarded, so input handling for
                // the frame carries on.
                OnUnequipRequested?.Invoke(item, slot);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Shows the item tooltip only on the Character tab and only for a filled slot; hovering an
    /// empty slot or leaving all slots clears both fields.
    /// </summary>
    private void UpdateEquipmentTooltip(int mouseX, int mouseY)
    {
        if (!_isVisible || _currentTab != StatusTab.Character)
        {
            _tooltipItem = null;
            _hoveredSlot = null;
            return;
        }

        foreach (var slot in AllEquipmentSlots)
        {
            (int slotX, int slotY, int slotSize) = GetSlotPosition(slot);


            Rectangle slotRect = new(_windowX + slotX, _windowY + slotY, slotSize, slotSize);
            if (slotRect.Contains(mouseX, mouseY))
            {
                if (_equipment.TryGetValue(slot, out var item) && item != null)
                {
                    _tooltipItem = item;
                    _hoveredSlot = slot;
                    _tooltipPosition = new Vector2(mouseX + 16, mouseY + 16);
                    return;
                }

                _tooltipItem = null;
                _hoveredSlot = null;
                return;
            }
        }

        _tooltipItem = null;
        _hoveredSlot = null;
    }

    /// <summary>
    /// Rebuilds the filtered list, clamps the scroll and tests only visible rows. With 11
    /// proficiencies the scroll is capped at 3, so count is min(8, 11 - 3) = 8 and row i shows
    /// entry 3 + i.
    /// </summary>
    private void UpdateProficiencyTooltip(int mouseX, int mouseY)
    {
        _hoveredProficiency = null;

        if (!_isVisible || _currentTab != StatusTab.Skills)
            return;

        List<WeaponProficiency> displayedProfs = GetFilteredProficiencies();
        _weaponScroll = Math.Clamp(_weaponScroll, 0, Math.Max(0, displayedProfs.Count - VisibleAbilityRows));
        // An empty list gives a count of 0, so no row is tested.
        int count = Math.Min(VisibleAbilityRows, displayedProfs.Count - _weaponScroll);
        for (var i = 0; i < count; i++)
        {
            Rectangle rect = GetAbilityRowRect(false, i);
            if (rect.Contains(mouseX, mouseY))
            {
                _hoveredProficiency = displayedProfs[_weaponScroll + i];
                _profTooltipPosition = new Vector2(mouseX + 16, mouseY + 16);
                break;
            }
        }
    }

    /// <summary>
    /// Same pattern for the magic column, using _magicScroll and the magic-side row rectangles.
    /// </summary>
    private void UpdateSpellTooltip(int mouseX, int mouseY)
    {
        _hoveredSpell = null;

        if (!_isVisible || _currentTab != StatusTab.Skills)
            return;

        List<Spell> displayedSpells = GetFilteredSpells();
        _magicScroll = Math.Clamp(_magicScroll, 0, Math.Max(0, displayedSpells.Count - VisibleAbilityRows));
        int count = Math.Min(VisibleAbilityRows, displayedSpells.Count - _magicScroll);
        for (var i = 0; i < count; i++)
        {
            Rectangle rect = GetAbilityRowRect(true, i);
            if (rect.Contains(mouseX, mouseY))
            {
                _hoveredSpell = displayedSpells[_magicScroll + i];
                _spellTooltipPosition = new Vector2(mouseX + 16, mouseY + 16);
                break;
            }
        }
    }

    /// <summary>
    /// Checks each list separately and applies the steps only to the list under the cursor; the two
    /// lists' x ranges do not overlap, so at most one moves. Bounds come from the current filter on
    /// every call.
    /// </summary>
    private void HandleAbilityScroll(int mouseX, int mouseY, int steps)
    {
        Rectangle weapons = GetAbilityListRect(false);
        if (weapons.Contains(mouseX, mouseY))
            _weaponScroll = Math.Clamp(_weaponScroll + steps, 0, Math.Max(0, GetFilteredProficiencies().Count - VisibleAbilityRows));

        Rectangle magic = GetAbilityListRect(true);
        if (magic.Contains(mouseX, mouseY))
            _magicScroll = Math.Clamp(_magicScroll + steps, 0, Math.Max(0, GetFilteredSpells().Count - VisibleAbilityRows));
    }

    /// <summary>
    /// Weapon list at x+22, magic list at x+348, both 290 by 336 from y+150, so they end at x+312
    /// and x+638 with the divider drawn at x+329 between them.
    /// </summary>
    private Rectangle GetAbilityListRect(bool magic)
    {
        int left = _windowX + (magic ? 348 : 22);
        return new Rectangle(left, _windowY + 150, 290, 336);
    }

    /// <summary>
    /// Row rectangles are relative to the visible page: row 0 is always the first visible entry,
    /// and callers add the scroll to get the list index.
    /// </summary>
    private Rectangle GetAbilityRowRect(bool magic, int row)
    {
        Rectangle list = GetAbilityListRect(magic);
        return new Rectangle(list.X, list.Y + row * AbilityRowHeight, list.Width, AbilityRowHeight);
    }

    /// <summary>
    /// Three filter buttons 94 wide at a 98-pixel pitch span the 290-pixel list width, above the
    /// list at y+116.
    /// </summary>
    private Rectangle GetAbilityFilterRect(bool magic, int index)
    {
        Rectangle list = GetAbilityListRect(magic);
        return new Rectangle(list.X + index * 98, _windowY + 116, 94, 24);
    }

    /// <summary>
    /// Previous sits at the list's left edge and next at its right (list.X + 258), both below the
    /// list at y+496 with the range label between them.
    /// </summary>
    private Rectangle GetAbilityPageRect(bool magic, bool next)
    {
        Rectangle list = GetAbilityListRect(magic);
        return new Rectangle(list.X + (next ? list.Width - 32 : 0), _windowY + 496, 32, 24);
    }

    /// <summary>
    /// A filter click picks the sub-tab, resets the scroll to the top and drops the hover;
    /// otherwise the click is tried against the paging buttons.
    /// </summary>
    private void HandleSkillsTabClicks(int mouseX, int mouseY)
    {
        for (var i = 0; i < 3; i++)
        {
            if (!GetAbilityFilterRect(false, i).Contains(mouseX, mouseY))
                continue;
            _skillSubTab = (SkillSubTab)i;
            _weaponScroll = 0;
            _hoveredProficiency = null;
            SoundManager.Instance.PlayButtonClick();
            return;
        }
        HandleAbilityPageClick(false, mouseX, mouseY);
    }

    /// <summary>
    /// Previous gives -1, next +1, anything else returns. The step is a whole page, passed through
    /// HandleAbilityScroll at the list's centre so only this list moves: with 20 entries, next goes
    /// from 0 to 8 and then to 12, the clamped maximum, and previous from 12 goes to 4.
    /// </summary>
    private void HandleAbilityPageClick(bool magic, int mouseX, int mouseY)
    {
        int direction = GetAbilityPageRect(magic, false).Contains(mouseX, mouseY) ? -1
            : GetAbilityPageRect(magic, true).Contains(mouseX, mouseY) ? 1 : 0;
        if (direction == 0)
            return;
        Rectangle list = GetAbilityListRect(magic);
        HandleAbilityScroll(list.Center.X, list.Center.Y, direction * VisibleAbilityRows);
        _hoveredProficiency = null;
        _hoveredSpell = null;
    }

    /// <summary>
    /// Besides filters and paging, a click on a visible magic row toggles selection of that spell.
    /// </summary>
    private void HandleMagicTabClicks(int mouseX, int mouseY)
    {
        for (var i = 0; i < 3; i++)
        {
            if (!GetAbilityFilterRect(true, i).Contains(mouseX, mouseY))
                continue;
            _magicSubTab = (MagicSubTab)i;
            _magicScroll = 0;
            _hoveredSpell = null;
            SoundManager.Instance.PlayButtonClick();
            return;
        }
        HandleAbilityPageClick(true, mouseX, mouseY);
        // Selecting an ability is magic-only; weapon proficiencies are passive.
        List<Spell> displayed = GetFilteredSpells();
        // Re-clamps after a possible page move so the rows tested below match what the next draw
        // shows.
        _magicScroll = Math.Clamp(_magicScroll, 0, Math.Max(0, displayed.Count - VisibleAbilityRows));
        int count = Math.Min(VisibleAbilityRows, displayed.Count - _magicScroll);

        for (int i = 0; i < count; i++)
        {
            if (!GetAbilityRowRect(true, i).Contains(mouseX, mouseY))
            {
                continue;
            }

            int spellIndex = _magicScroll + i;
            // Guards the index against the list even though count already bounds it.
            if (spellIndex < 0 || spellIndex >= displayed.Count)
            {
                continue;
            }

            ushort clickedId = displayed[spellIndex].ID;
            // Clicking the selected spell again clears the selection to 0; the event then carries
            // 0 so listeners can clear theirs too.
            _selectedSpellId = _selectedSpellId == clickedId ? (ushort)0 : clickedId;
            OnSpellSelected?.Invoke(_selectedSpellId);
            break;
        }
    }

    /// <summary>
    /// With a SkillManager that has learned spells, builds fresh Spell objects from it on every
    /// call, which happens several times per frame; otherwise uses the local _spells list. An empty
    /// manager falls back to the local list, so spells from AddSpell show until the manager has
    /// one.
    /// </summary>
    private List<Spell> GetFilteredSpells()
    {
        // Use SkillManager as authoritative P0 source if available
        List<Spell> source;
        if (_skillManager != null && _skillManager.LearnedSpells.Count > 0)
        {
            source = _skillManager.LearnedSpells.Values.Select(ls => new Spell
            {
                ID = ls.Data.ID,
                Name = ls.Data.Name,
                Level = ls.Data.Level,
                Type = ls.Data.Type,
                NextLevelExp = ls.Data.NextLevelExp,
                ManaCost = ls.Data.ManaCost,
                Experience = ls.CurrentExp
            }).ToList();
        }
        else
        {
            source = _spells;
        }

        // The result is always a new list, so callers can clamp and index it without touching the
        // source.
        return source.Where(s => FilterSpell(s, _magicSubTab)).ToList();
    }

    /// <summary>
    /// Must run inside an already begun SpriteBatch: on the Character tab the equipment drawing
    /// ends it twice and begins new batches, so on return the caller's batch has been replaced by a
    /// deferred, alpha-blended, point-clamped one that the caller's End closes.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible) return;

        SpriteFontBase font = fontSystem.GetFont(16);
        SpriteFontBase small = fontSystem.GetFont(14);
        // Falls back to the body font system when the game exposes no title font system.
        FontSystem titles = Game1.Instance?.CinzelFontSystem ?? fontSystem;
        titles.GetFont(14);

        ThemePalette palette = _theme.Palette;
        Rectangle panel = new(_windowX, _windowY, WindowWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, panel, palette, _theme.PanelEffect,
            _theme.NoiseTexture, _theme.StainTexture, 1f);
        // The title cartouche rises 18 pixels above the panel; UiBounds extends 16 pixels upward
        // to take it in.
        Rectangle cartouche = new(_windowX + 235, _windowY - 18, 190, 36);
        ProceduralUI.DrawCartouche(spriteBatch, pixel, cartouche, palette, "CHARACTER", titles, icon: UiIcon.Character);

        Rectangle close = new(_windowX + WindowWidth - 24, _windowY + 6, SmallButtonSize, 18);
        // Hover uses the mouse state saved at the end of Update.
        bool closeHovered = close.Contains(_previousMouseState.X, _previousMouseState.Y);
        ProceduralUI.DrawButton(spriteBatch, pixel, close, palette, closeHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal);
        SpriteFontBase closeFont = (titles.GetFont(13));
        Vector2 closeMeasure = closeFont.MeasureString("X");
        // Centres the X in the button, lifted by one pixel.
        ProceduralUI.DrawTextSmooth(spriteBatch,
            closeFont, "X",
            new Vector2(
                close.X + (close.Width - closeMeasure.X) / 2f,
                close.Y + (close.Height - closeMeasure.Y) / 2f - 1),
            palette.InkDark);

        DrawTabStrip(spriteBatch, pixel, titles, palette);

        // The Character tab draws the stats column first, so all of its text is flushed before the
        // equipment column switches batches.
        switch (_currentTab)
        {
            case StatusTab.Character:
                DrawCharacterStats(spriteBatch, pixel, font, small, titles);
                DrawEquipmentTab(spriteBatch, pixel, font, small, titles, fontSystem);
                break;
            case StatusTab.Skills:
                DrawAbilitiesTab(spriteBatch, pixel, small, titles, fontSystem);
                break;
        }

        // Draw equipment tooltip if a GameItem is hovered in the Character tab
        if (_tooltipItem != null && _currentTab == StatusTab.Character)
        {
            var viewport = _game.GraphicsDevice.Viewport;
            ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, fontSystem,
                _tooltipItem, _tooltipPosition, viewport.Width, viewport.Height, _iconLoader,
                _qualityEffectLoader);
        }

    }

    /// <summary>
    /// Draws the tab buttons with an underline on the active tab.
    /// </summary>
    private void DrawTabStrip(SpriteBatch spriteBatch, Texture2D pixel, FontSystem cinzelFs, ThemePalette palette)
    {
        // Parallel to VisibleTabs: entry i labels tab i.
        var icons = new[] { UiIcon.Character, UiIcon.Skills };
        var labels = new[] { "Character", "Weapons & Magic" };
        for (int i = 0; i < VisibleTabs.Length; i++)
        {
            Rectangle r = GetTabRect(i);
            bool active = _currentTab == VisibleTabs[i];
            // Active beats hovered, which beats normal.
            ProceduralUI.ButtonState state = active ? ProceduralUI.ButtonState.Selected
                : r.Contains(_previousMouseState.Position) ? ProceduralUI.ButtonState.Hovered
                : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawIconButton(spriteBatch, pixel, r, palette, state,
                icons[i], labels[i], cinzelFs);
            // A 2-pixel gold bar along the active tab's bottom edge marks it.
            if (active)
                spriteBatch.Draw(pixel, new Rectangle(r.X + 1, r.Bottom - 2, r.Width - 2, 2), palette.Gold);
        }
    }

    /// <summary>
    /// Character/status numbers occupy the right column; equipment and accessories fill the left column.
    /// </summary>
    private void DrawCharacterStats(SpriteBatch sb, Texture2D pixel,
        SpriteFontBase font, SpriteFontBase small, FontSystem titles)
    {
        // Everything is laid out from the window's top-left; x is the stats column's left edge.
        ThemePalette P = _theme.Palette;
        int x = _windowX + StatsX;
        int y = _windowY;

        // Draws a gold heading at sy with a 1-pixel rule 18 pixels below it across the column.
        void Section(string text, int sy)
        {
            sb.Draw(pixel, new Rectangle(x, y + sy + SmallButtonSize, StatsWidth, 1), P.GoldDeep);
            titles.GetFont(12f).DrawText(sb, text, new Vector2(x, y + sy), P.Gold);
        }

        // Contained ledger frame: it never enters the equipment column or tab strip.
        sb.Draw(pixel, new Rectangle(x - 13, y + 80, 1, 468), P.GoldDeep);
        sb.Draw(pixel, new Rectangle(x - 10, y + 80, StatsWidth + 18, 470), Color.Black * 0.22f);

        // Without a player only the frame and this message are drawn here; DrawEquipmentTab still
        // draws the slots.
        if (_player == null)
        {
            small.DrawText(sb, "Character data is loading", new Vector2(x + 8, y + 96), P.InkDark);
            return;
        }

        // Character name and class centred above the equipment column; HP/MP meters in the stats column.
        DrawFittedText(sb, titles.GetFont(20f), _player.Name, new Rectangle(_windowX + 22, y + 82, 308, 26), P.Gold, centered: true);
        // Name and level line are centred over the 308-pixel equipment column, not the stats
        // column.
        DrawFittedText(sb, small, $"Lv. {_player.Level}  /  {GetClassName(_player.Class)}", new Rectangle(_windowX + 22, y + 108, 308, SmallButtonSize), P.InkDark, centered: true);
        // HP and MP show current over maximum; a maximum of 0 draws an empty bar.
        DrawMeter(sb, pixel, small, new Rectangle(x, y + 88, StatsWidth, 22), "HP", _player.HitPoints, _player.MaxHitPoints, new Color(144, 42, 33));
        DrawMeter(sb, pixel, small, new Rectangle(x, y + 117, StatsWidth, 22), "MP", _player.Mana, _player.MaxMana, new Color(37, 96, 126));

        // Attributes with allocation buttons, then combat values as compact rows.
        Section("ATTRIBUTES", 151);
        // Names, values and button rectangles share index i, matching the argument order in
        // HandleStatusTabClicks.
        string[] names = { "Strength", "Agility", "Vitality", "Spirit" };
        ushort[] values = { _player.Strength, _player.Agility, _player.Vitality, _player.Spirit };
        for (int i = 0; i < names.Length; i++)
        {
            int yy = y + AttributeStartY + i * 25;
            DrawStatRow(sb, pixel, small, x, yy, 256, names[i], values[i].ToString(), i);
            Rectangle plus = GetAttributeButtonRect(i);
            // Disabled with no unspent points, otherwise hovered or normal; the plus sign dims to
            // match.
            ProceduralUI.ButtonState plusState = _player.AttributePoints == 0 ? ProceduralUI.ButtonState.Disabled
                : plus.Contains(_previousMouseState.Position) ? ProceduralUI.ButtonState.Hovered
                : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(sb, pixel, plus, P, plusState);
            DrawFittedText(sb, small, "+", plus,
                _player.AttributePoints > 0 ? P.Gold : P.InkDark * 0.35f, centered: true);
        }
        // Placed just below the four attribute rows, which end at y+275.
        DrawStatRow(sb, pixel, small, x, y + 281, StatsWidth, "Available points", _player.AttributePoints.ToString(), 0);

        Section("COMBAT", 307);
        string[] combat = { "Attack", "Magic attack", "Defense", "Magic defense", "Dodge", "Battle power" };
        // Attack shows as a min–max range, and every figure uses N0 group separators.
        string[] combatValues =
        {
            $"{_player.MinAttack:N0}–{_player.MaxAttack:N0}",
            _player.MagicAttack.ToString("N0"),
            _player.Defense.ToString("N0"),
            _player.MagicDefense.ToString("N0"),
            _player.Dodge.ToString("N0"),
            _player.BattlePower.ToString("N0")
        };
        // Rows run 20 pixels apart from y+333, so the sixth sits at y+433, above the PROFILE
        // heading at 459.
        for (int i = 0; i < combat.Length; i++) DrawStatRow(sb, pixel, small, x, y + 333 + i * 20, StatsWidth, combat[i], combatValues[i], i);

        Section("PROFILE", 459);
        DrawStatRow(sb, pixel, small, x, y + 481, StatsWidth, "PK points", _player.PKPoints.ToString(), 0);
        string guild = string.IsNullOrEmpty(_player.GuildName) ? "None" : _player.GuildName;
        // A rank of 0 shows no rank; otherwise the enum name is appended after the guild.
        string rank = _player.GuildRank == (GuildMemberRank)0 ? "" : $" / {_player.GuildRank}";
        DrawStatRow(sb, pixel, small, x, y + 502, StatsWidth, "Guild", guild + rank, 1);
        DrawStatRow(sb, pixel, small, x, y + 523, StatsWidth, "Spouse", string.IsNullOrEmpty(_player.Mate) ? "None" : _player.Mate, 2);
        // Drawn in percent mode across the bottom of the equipment column: 250 of 1,000 shows
        // '25.00%', and a required total of 0 shows the raw experience instead.
        DrawMeter(sb, pixel, small, new Rectangle(_windowX + 22, y + 530, 308, 17), "EXP", _player.Experience, _player.ExpRequired, new Color(73, 105, 56), true);
    }

    private void DrawStatRow(SpriteBatch sb, Texture2D pixel, SpriteFontBase font, int x, int y,
        int width, string label, string value, int index)
    {
        // Even indexes get a faint stripe, so callers pass alternating indexes. The value is
        // right-aligned in the space left after the label plus 10 pixels, and shrinks if it does
        // not fit there.
        if (index % 2 == 0) sb.Draw(pixel, new Rectangle(x - 2, y, width + 4, 20), _theme.Palette.GoldDeep * 0.1f);
        font.DrawText(sb, label, new Vector2(x + 3, y + 1), _theme.Palette.InkDark);
        int valueX = (int)font.MeasureString(label).X + 10;
        Rectangle valueRect = new(x + valueX, y + 1, width - valueX - 4, SmallButtonSize);
        DrawFittedText(sb, font, value, valueRect, _theme.Palette.Gold, right: true);
    }

    /// <summary>
    /// Draws text no wider or taller than the supplied rectangle.
    /// Both axes shrink together so the text keeps its proportions.
    /// </summary>
    private static void DrawFittedText(SpriteBatch sb, SpriteFontBase font, string text,
        Rectangle rect, Color color, bool centered = false, bool right = false)
    {
        // Picks one scale for both axes, never above 1. Text measuring 150 by 20 in a 100 by 18
        // box gives min(1, 0.667, 0.9) = 0.667. Max(1, ...) keeps empty text from dividing by
        // zero.
        Vector2 size = font.MeasureString(text);
        float scale = Math.Min(1f, Math.Min(rect.Width / Math.Max(1, size.X),
            rect.Height / Math.Max(1, size.Y)));
        // Centred, right-aligned or left-aligned horizontally, always centred vertically; the
        // position is rounded to whole pixels.
        float x = centered ? rect.X + (rect.Width - size.X * scale) / 2f
            : right ? rect.Right - size.X * scale : rect.X;
        font.DrawText(sb, text, new Vector2(MathF.Round(x), MathF.Round(rect.Y + (rect.Height - size.Y * scale) / 2f)),
            color, scale: new Vector2(scale));
    }

    /// <summary>
    /// Draws a gold frame, a dark inner area and a fill proportional to value over maximum, then
    /// the label on the left and the figures on the right.
    /// </summary>
    private void DrawMeter(SpriteBatch sb, Texture2D pixel, SpriteFontBase font, Rectangle rect,
        string label, ulong value, ulong maximum, Color fill, bool percent = false)
    {
        ThemePalette P = _theme.Palette;
        sb.Draw(pixel, rect, P.GoldDeep);
        Rectangle inner = new(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
        sb.Draw(pixel, inner, P.ParchmentDark);
        // Maximum 0 gives an empty bar, and a value above maximum caps at a full bar. For HP 50 of
        // 100 in a 284-wide meter, the inner width is 282 and the fill 141.
        double ratio = maximum == 0 ? 0 : Math.Clamp((double)value / maximum, 0, 1);
        int fillWidth = (int)(inner.Width * ratio);
        if (fillWidth > 0)
        {
            sb.Draw(pixel, new Rectangle(inner.X, inner.Y, fillWidth, inner.Height), fill);
            // A faint white line along the top of the fill.
            sb.Draw(pixel, new Rectangle(inner.X, inner.Y, fillWidth, 1), Color.White * 0.22f);
        }
        // Percent mode prints the ratio to two decimals, or the raw value when maximum is 0;
        // otherwise 'value / maximum' with separators.
        string text = percent ? maximum == 0 ? value.ToString("N0") : $"{ratio * 100:F2}%" : $"{value:N0} / {maximum:N0}";
        DrawFittedText(sb, font, label, new Rectangle(rect.X + 6, rect.Y, 32, rect.Height), P.InkDark);
        DrawFittedText(sb, font, text, new Rectangle(rect.X + 42, rect.Y, rect.Width - 48, rect.Height), P.InkDark, right: true);
    }

    /// <summary>
    /// Slot positions relative to the window: two columns of four slots beside the
    /// preview and a row of three accessory slots below it.
    /// </summary>
    private (int x, int y, int size) GetSlotPosition(EquipmentSlot slot) => slot switch
    {
        EquipmentSlot.Helmet => (22, 134, 56),
        EquipmentSlot.Ring => (22, 208, 56),
        EquipmentSlot.WeaponL => (22, 282, 56),
        EquipmentSlot.Boots => (22, 356, 56),
        EquipmentSlot.Necklace => (274, 134, 56),
        EquipmentSlot.WeaponR => (274, 208, 56),
        EquipmentSlot.Armor => (274, 282, 56),
        EquipmentSlot.Garment => (274, 356, 56),
        EquipmentSlot.TrojanRune => (84, 456, 56),
        EquipmentSlot.WarriorRune => (160, 456, 56),
        EquipmentSlot.Steed => (236, 456, 56),
        _ => (0, 0, 48)
    };

    /// <summary>
    /// Draws the equipment column in three SpriteBatch passes: preview, heading and slot frames in
    /// the caller's batch, quality glows in an additive batch, then icons, overlays and labels in a
    /// new alpha-blend batch, so each glow sits between its slot frame and its icon.
    /// </summary>
    private void DrawEquipmentTab(
        SpriteBatch spriteBatch,
        Texture2D pixel,
        SpriteFontBase font,
        SpriteFontBase smallFont,
        FontSystem titles,
        FontSystem bodyFonts)
    {
        ThemePalette P = _theme.Palette;

        // Character preview area between the two slot columns.
        const int previewLeft = 88;
        // The preview cell is 176 by 292 between the slot columns, which end at x+78 and begin at
        // x+274.
        const int previewTop = 134;
        const int previewWidth = 176;
        const int previewHeight = 292;
        const int accessoryLeft = 22;
        const int accessoryWidth = 308;

        Texture2D? previewTexture = GetCharacterPreviewTexture();
        // A disposed target counts as missing, so the placeholder shows instead.
        bool drawnCachedPreview = previewTexture != null && !previewTexture.IsDisposed;
        if (drawnCachedPreview)
        {
            // Fits the texture into the cell keeping its aspect. The 200 by 360 target has ratio
            // 0.556 against the cell's 0.603, so it fills the height: 292 high, (int)(292 * 0.556)
            // = 162 wide, centred 7 pixels in.
            float ratio = (float)previewTexture!.Width / previewTexture.Height;
            float cell = (float)previewWidth / previewHeight;
            int fittedWidth = ratio > cell ? previewWidth : (int)(previewHeight * ratio);
            int fittedHeight = ratio > cell ? (int)(previewWidth / ratio) : previewHeight;
            int fittedLeft = _windowX + previewLeft + (previewWidth - fittedWidth) / 2;
            int fittedTop = _windowY + previewTop + (previewHeight - fittedHeight) / 2;
            spriteBatch.Draw(previewTexture,
                new Rectangle(fittedLeft, fittedTop, fittedWidth, fittedHeight), Color.White);
        }
        else
        {
            // Placeholder icon when no preview is available.
            UiIcons.Draw(spriteBatch, UiIcon.Character,
                new Rectangle(_windowX + previewLeft + 56, _windowY + previewTop + 105, 64, 64),
                Color.White * 0.35f);
        }

        // Accessory heading with dividers on both sides.
        var accessoryTitleRect = new Rectangle(_windowX + accessoryLeft, _windowY + 432, accessoryWidth, SmallButtonSize);
        // Heading centred over the accessory row, with 64-pixel rules at each end.
        var titleFont = (titles.GetFont(12f));
        DrawFittedText(spriteBatch, titleFont, "ACCESSORIES", accessoryTitleRect, P.Gold, centered: true);
        spriteBatch.Draw(pixel, new Rectangle(_windowX + accessoryLeft, _windowY + 440, 64, 1), P.GoldDeep);
        spriteBatch.Draw(pixel, new Rectangle(_windowX + accessoryLeft + accessoryWidth - 64, _windowY + 440, 64, 1), P.GoldDeep);

        // Draw slot backgrounds for all 11 equipment slots
        foreach (var slot in AllEquipmentSlots)
        {
            (int slotX, int slotY, int slotSize) = GetSlotPosition(slot);
            // First pass: slot frames only.
            DrawEquipmentSlotBackground(spriteBatch, pixel, _windowX + slotX, _windowY + slotY, slot);
        }

        // Ending here flushes everything drawn so far, so the additive glows layer over it.
        spriteBatch.End();

        spriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.Additive,
                    SamplerState.PointClamp,
                    null,
                    null);

        // Additive pass for the glows of qualifying items.
        foreach (var slot in AllEquipmentSlots)
        {
            (int slotX, int slotY, int slotSize) = GetSlotPosition(slot);
            DrawEquipmentSlotQualityEffect(spriteBatch, _windowX + slotX, _windowY + slotY, slot, slotSize);
        }

        spriteBatch.End();

        // Back to alpha blending for the rest of this method; this batch is still open when Draw
        // returns.
        spriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointClamp,
                    null,
                    null);

        // Draw equipped item GUI icons and +X overlay last so they stay above the animation.
        foreach (var slot in AllEquipmentSlots)
        {
            (int slotX, int slotY, int slotSize) = GetSlotPosition(slot);
            DrawEquipmentSlotIcon(spriteBatch, _windowX + slotX, _windowY + slotY, slot, slotSize);
        }

        foreach (var slot in AllEquipmentSlots)
        {
            (int slotX, int slotY, int slotSize) = GetSlotPosition(slot);
            DrawEquipmentSlotOverlay(spriteBatch, smallFont, _windowX + slotX, _windowY + slotY, slot, slotSize);
            // Hands get readable names; other slots print their enum name.
            string label = slot switch
            {
                EquipmentSlot.WeaponL => "Off-hand",
                EquipmentSlot.WeaponR => "Main hand",
                EquipmentSlot.Steed => "Steed / Pack",
                _ => slot.ToString()
            };
            // The label sits 1 pixel below the slot, 12 pixels wider than it so longer names can
            // overhang, and shrinks to fit.
            DrawFittedText(spriteBatch, bodyFonts.GetFont(10f), label,
                new Rectangle(_windowX + slotX - 6, _windowY + slotY + slotSize + 1, slotSize + 12, 12),
                P.InkDark * 0.68f, centered: true);
        }
    }

    /// <summary>
    /// Draws the themed slot background.
    /// </summary>
    private void DrawEquipmentSlotBackground(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, EquipmentSlot slot)
    {
        // Get slot size based on slot type
        int slotSize = GetSlotPosition(slot).size;

        // Size comes from GetSlotPosition, so a slot without a case gets the 48-pixel default.
        Rectangle slotRect = new(x, y, slotSize, slotSize);

        ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, _theme.Palette, _theme.NoiseTexture);

    }

    /// <summary>
    /// Draws a glow only when every check passes: a loader exists, the slot is filled, the item's
    /// effect quality is at least Refined, its item type is known and flagged for quality effects,
    /// and the loader has an effect for that quality.
    /// </summary>
    private void DrawEquipmentSlotQualityEffect(SpriteBatch spriteBatch, int x, int y, EquipmentSlot slot, int slotSize)
    {
        if (_qualityEffectLoader == null)
            return;

        if (!_equipment.TryGetValue(slot, out var item) || item == null)
            return;

        ItemQuality effectQuality = item.GetEffectQuality();
        if (effectQuality < ItemQuality.Refined)
            return;

        var itemType = ItemTypeLoader.GetItemType(item.ItemID);
        if (itemType == null || !itemType.HasQualityEffect)
            return;

        if (!_qualityEffectLoader.HasEffect(effectQuality))
            return;

        // Inset 1 pixel inside the slot frame.
        Rectangle iconRect = new(x + 1, y + 1, slotSize - 2, slotSize - 2);
        _qualityEffectLoader.DrawEffect(spriteBatch, effectQuality, iconRect);
    }

    /// <summary>
    /// Draws the icon for the item's ID and colour, inset 2 pixels; with no loader or no texture
    /// nothing is drawn here and DrawEquipmentSlotOverlay may print a fallback.
    /// </summary>
    private void DrawEquipmentSlotIcon(SpriteBatch spriteBatch, int x, int y, EquipmentSlot slot, int slotSize)
    {
        if (!_equipment.TryGetValue(slot, out var item) || item == null)
            return;

        if (_iconLoader == null)
            return; // Can't load icon

        var iconObj = _iconLoader.GetIcon(item.ItemID, (int)item.Color);
        var icon = iconObj as Texture2D;
        if (icon != null)
        {
            // Normal icon drawing
            Rectangle iconRect = new(x + 2, y + 2, slotSize - 4, slotSize - 4);
            spriteBatch.Draw(icon, iconRect, Color.White);
        }

    }

    private void DrawEquipmentSlotOverlay(SpriteBatch spriteBatch, SpriteFontBase font, int x, int y, EquipmentSlot slot, int slotSize)
    {
        if (!_equipment.TryGetValue(slot, out var item) || item == null)
            return;

        // Draw letter overlay if no icon was loaded
        bool iconLoaded = _iconLoader != null && _iconLoader.GetIcon(item.ItemID, (int)item.Color) != null;
        // With no icon, the last three digits of the item ID are printed instead; ID 123456 prints
        // '456'.
        if (!iconLoaded)
        {
            string letter = (item.ItemID % 1000).ToString();
            font.DrawText(spriteBatch, letter, new Vector2(x + 4, y + 10), Color.White);
        }

        // The plus badge is drawn for every filled slot, with or without an icon.
        ItemPlusBadgeRenderer.Draw(spriteBatch, new Rectangle(x, y, slotSize, slotSize), item.Plus);
    }

    private void DrawEquipmentSlot(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
        int x, int y, EquipmentSlot slot)
    { }



    private void DrawAbilitiesTab(SpriteBatch sb, Texture2D pixel, SpriteFontBase font,
        FontSystem titles, FontSystem bodyFonts)
    {
        ThemePalette P = _theme.Palette;
        // Division between weapon proficiency and magic lists
        sb.Draw(pixel, new Rectangle(_windowX + 329, _windowY + 82, 1, WindowHeight - 106), P.GoldDeep);
        // Both columns are drawn before any tooltip, so tooltips cover both lists.
        DrawAbilityColumn(sb, pixel, font, titles, bodyFonts, magic: false);
        DrawAbilityColumn(sb, pixel, font, titles, bodyFonts, magic: true);

        if (_hoveredProficiency != null)
            DrawProficiencyTooltip(sb, pixel, font, _hoveredProficiency, _profTooltipPosition);

        if (_hoveredSpell != null)
            DrawSpellTooltip(sb, pixel, font, _hoveredSpell, _spellTooltipPosition);
    }

    /// <summary>
    /// One column contains its title, filter buttons, all eight 42px rows and paging.
    /// </summary>
    private void DrawAbilityColumn(SpriteBatch sb, Texture2D pixel, SpriteFontBase font,
        FontSystem titles, FontSystem bodyFonts, bool magic)
    {
        // Draws one column: header, three filter buttons, the framed list with up to eight rows
        // from the current scroll, an empty-state message, paging buttons, a range label and a
        // hint.
        ThemePalette P = _theme.Palette;
        Rectangle list = GetAbilityListRect(magic);
        var header = new Rectangle(list.X + 28, _windowY + 82, list.Width - 56, 26);
        ProceduralUI.DrawCartouche(sb, pixel, header, P, magic ? "MAGIC & SKILLS" : "WEAPON PROFICIENCY",
            titles, icon: magic ? UiIcon.Skills : UiIcon.Character);
        // Label order must match the sub-tab enum values, since the selected button is found by
        // comparing its index with the sub-tab cast to int.
        string[] labels = magic ? new[] { "Skills", "Magic", "XP" } : new[] { "One-hand", "Two-hand", "Others" };
        for (int i = 0; i < labels.Length; i++)
        {
            Rectangle filter = GetAbilityFilterRect(magic, i);
            DrawButton(sb, pixel, font, filter.X, filter.Y, filter.Width, filter.Height,
                labels[i], i == (int)(magic ? (int)_magicSubTab : (int)_skillSubTab));
        }

        sb.Draw(pixel, new Rectangle(list.X - 1, list.Y - 1, list.Width + 2, list.Height + 2), P.GoldDeep);
        sb.Draw(pixel, list, P.ParchmentDark);
        // Only this column's list is built and the other stays null; the '!' uses below depend on
        // magic choosing the non-null one.
        List<WeaponProficiency>? weapons = magic ? null : GetFilteredProficiencies();
        List<Spell>? spells = magic ? GetFilteredSpells() : null;
        int length = magic ? spells!.Count : weapons!.Count;
        // The clamped scroll is written back, so drawing also repairs a scroll left past the end
        // after the list shrank.
        int page = Math.Clamp(magic ? _magicScroll : _weaponScroll, 0,
            Math.Max(0, length - VisibleAbilityRows));
        if (magic)
        {
            _magicScroll = page;
        }
        else
        {
            _weaponScroll = page;
        }
        // Draws min(8, length - page) rows; with 11 entries and page 8 that is 3.
        for (int visible = 0; visible < Math.Min(VisibleAbilityRows, length - page); visible++)
        {
            Rectangle row = GetAbilityRowRect(magic, visible);
            Texture2D? icon;
            string name;
            uint level;
            float ratio;
            string meta;
            bool selected = false;
            if (magic)
            {
                Spell spell = spells![page + visible];
                icon = _skillIconLoader?.GetIcon(spell.ID) as Texture2D;
                name = spell.Name;
                level = spell.Level;
                // Spell progress is experience over the next-level requirement; when that is 0 the
                // bar is empty and the type name shows instead of a percentage.
                ratio = spell.NextLevelExp > 0 ? (float)spell.Experience / spell.NextLevelExp : 0f;
                meta = spell.NextLevelExp > 0 ? $"EXP {Math.Clamp(ratio * 100f, 0f, 100f):F1}%" : GetSpellTypeName(spell.Type);
                selected = spell.ID == _selectedSpellId;
            }
            else
            {
                WeaponProficiency proficiency = weapons![page + visible];
                // Weapon rows take their icon from the item icon loader, using the proficiency's
                // representative item with colour 0.
                icon = _iconLoader?.GetIcon(proficiency.RepresentativeItemId, 0) as Texture2D;
                name = proficiency.Name;
                level = proficiency.Level;
                ratio = proficiency.ExperiencePercent / 100f;
                // At level 20 or above 'Mastered' replaces the percentage; the bar still follows
                // ExperiencePercent.
                meta = level >= 20 ? "Mastered" : $"EXP {Math.Clamp(ratio * 100f, 0f, 100f):F1}%";
            }
            bool hovered = row.Contains(_previousMouseState.Position);
            // Selected beats hovered, and hovered beats the alternating parchment stripes; the
            // bottom pixel is left uncovered to separate rows.
            sb.Draw(pixel, new Rectangle(row.X, row.Y, row.Width, row.Height - 1),
                selected ? P.Highlight : hovered ? P.RedLacquer : visible % 2 == 0 ? P.Parchment : P.ParchmentDark);
            if (selected)
            {
                DrawRectOutline(sb, pixel, row.X, row.Y, row.Width, row.Height - 1, P.Gold, 1);
            }
            Rectangle iconRect = new(row.X + 4, row.Y + 4, 34, 34);
            if (icon != null)
            {
                sb.Draw(icon, iconRect, Color.White);
            }
            else
            {
                // Placeholder icon when the loader is missing or has no texture.
                UiIcons.Draw(sb, magic ? UiIcon.Skills : UiIcon.Character, iconRect, Color.White * 0.7f);
            }
            DrawFittedText(sb, font, name, new Rectangle(row.X + 46, row.Y + 2, row.Width - 100, 18), selected ? P.Gold : P.InkDark);
            DrawFittedText(sb, bodyFonts.GetFont(12f), $"Lv.{level}", new Rectangle(row.Right - 51, row.Y + 2, 45, 18), P.Gold, right: true);
            DrawFittedText(sb, bodyFonts.GetFont(11f), meta, new Rectangle(row.X + 46, row.Y + 22, 132, 15), P.InkDark * 0.65f);
            Rectangle expRect = new(row.X + 182, row.Y + 28, row.Width - 190, 4);
            sb.Draw(pixel, expRect, P.GoldDeep * 0.4f);
            // The thin progress bar is clamped to 0..1, so overshooting experience fills it at
            // most.
            int expWidth = (int)(expRect.Width * Math.Clamp(ratio, 0f, 1f));
            if (expWidth > 0)
                sb.Draw(pixel, new Rectangle(expRect.X, expRect.Y, expWidth, expRect.Height), P.Gold);
        }
        // An empty list gets a faded icon and a message instead of rows.
        if (length == 0)
        {
            UiIcons.Draw(sb, magic ? UiIcon.Skills : UiIcon.Character,
                new Rectangle(list.Center.X - 28, list.Y + 110, 56, 56), Color.White * 0.4f);
            DrawFittedText(sb, font, magic ? "No learned abilities in this category" : "No weapon proficiency in this category",
                new Rectangle(list.X + 12, list.Y + 180, list.Width - 24, 22), P.InkDark * 0.65f, centered: true);
        }

        foreach (bool next in new[] { false, true })
        {
            Rectangle buttonRect = GetAbilityPageRect(magic, next);
            // Next is enabled while entries remain past this page, previous while page is above 0.
            bool hasPage = next ? page + VisibleAbilityRows < length : page > 0;
            ProceduralUI.ButtonState state = !hasPage ? ProceduralUI.ButtonState.Disabled
                : buttonRect.Contains(_previousMouseState.Position) ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(sb, pixel, buttonRect, P, state);
            DrawFittedText(sb, font, next ? ">" : "<", buttonRect, P.InkDark * (hasPage ? 1f : 0.35f), centered: true);
        }
        // Shows the visible range; page 8 of 11 entries gives '9–11 of 11'.
        string pageText = length == 0 ? "0 learned" : $"{page + 1}–{Math.Min(page + VisibleAbilityRows, length)} of {length}";
        DrawFittedText(sb, font, pageText, new Rectangle(list.X + 40, _windowY + 496, list.Width - 80, 24), P.Gold, centered: true);
        string hint = magic ? "Click an ability to select / deselect" : "Use a weapon to increase proficiency";
        // spells is null for the weapon column, so only the magic column can show the selected
        // name.
        Spell? selectedAbility = spells?.FirstOrDefault(s => s.ID == _selectedSpellId);
        if (selectedAbility != null) hint = "Selected: " + selectedAbility.Name;
        DrawFittedText(sb, bodyFonts.GetFont(12f), hint, new Rectangle(list.X, _windowY + 530, list.Width, 17), P.InkDark * 0.75f, centered: true);
    }

    /// <summary>
    /// Returns the player's proficiencies for the current sub-tab, highest level first and, within
    /// a level, most experience first; with no player the list is empty.
    /// </summary>
    private List<WeaponProficiency> GetFilteredProficiencies()
    {
        if (_player == null)
            return new List<WeaponProficiency>();

        // An unexpected sub-tab value falls back to one-handed.
        WeaponCategory targetCategory = _skillSubTab switch
        {
            SkillSubTab.OneHand => WeaponCategory.OneHand,
            SkillSubTab.TwoHand => WeaponCategory.TwoHand,
            SkillSubTab.Others => WeaponCategory.Others,
            _ => WeaponCategory.OneHand
        };

        return _player.Proficiencies.Values
            .Where(p => p.Category == targetCategory)
            .OrderByDescending(p => p.Level)
            .ThenByDescending(p => p.Experience)
            .ToList();
    }

    /// <summary>
    /// Three lines: name and level, experience to three decimals, and a max-level note at level 20
    /// or above.
    /// </summary>
    private void DrawProficiencyTooltip(SpriteBatch spriteBatch, Texture2D pixel,
        SpriteFontBase font, WeaponProficiency prof, Vector2 position)
    {
        string levelText = $"{prof.Name}: Level {prof.Level}";
        string expText = $"EXP: {prof.ExperiencePercent:F3}%";
        string hintText = prof.Level >= 20 ? "Max level reached" : "Weapon proficiency can be increased";

        Vector2 levelSize = font.MeasureString(levelText);
        Vector2 expSize = font.MeasureString(expText);
        Vector2 hintSize = font.MeasureString(hintText);

        // Sized to the widest line plus 16, and the three line heights plus 16.
        float width = Math.Max(Math.Max(levelSize.X, expSize.X), hintSize.X) + 16;
        float height = levelSize.Y + expSize.Y + hintSize.Y + 16;

        // Clamp to screen bounds
        var viewport = spriteBatch.GraphicsDevice.Viewport;
        // Clamped into the viewport; near the right or bottom edge it slides back rather than
        // flipping to the other side of the cursor.
        float tooltipX = Math.Max(0, Math.Min(position.X, viewport.Width - width));
        float tooltipY = Math.Max(0, Math.Min(position.Y, viewport.Height - height));

        // Background
        spriteBatch.Draw(pixel, new Rectangle((int)tooltipX, (int)tooltipY, (int)width, (int)height),
            _theme.Palette.ParchmentDark);

        DrawRectOutline(spriteBatch, pixel, (int)tooltipX, (int)tooltipY, (int)width, (int)height,
            _theme.Palette.GoldDeep, 1);

        // Draw text
        float textX = tooltipX + 8;
        float textY = tooltipY + 4;

        // Each line advances by its measured height plus 2.
        font.DrawText(spriteBatch, levelText, new Vector2(textX, textY), new Color(255, 220, 150));
        textY += levelSize.Y + 2;

        font.DrawText(spriteBatch, expText, new Vector2(textX, textY), Color.White);
        textY += expSize.Y + 2;

        font.DrawText(spriteBatch, hintText, new Vector2(textX, textY), new Color(150, 200, 150));
    }

    /// <summary>
    /// Builds three or four lines depending on mana cost, sizes the box to fit, clamps it to the
    /// viewport and colours each line by its position.
    /// </summary>
    private void DrawSpellTooltip(SpriteBatch spriteBatch, Texture2D pixel,
        SpriteFontBase font, Spell spell, Vector2 position)
    {
        string levelText = $"{spell.Name}: Level {spell.Level}";
        // Experience becomes a percentage of the next level when that is known, otherwise it is
        // printed raw.
        string expText = spell.NextLevelExp > 0
            ? $"EXP: {(float)spell.Experience / spell.NextLevelExp * 100:F3}%"
            : $"EXP: {spell.Experience}";
        // An empty mana string is left out of the lines below, so spells with no mana cost get
        // three lines.
        string manaText = spell.ManaCost > 0 ? $"Mana: {spell.ManaCost}" : "";
        string typeText = GetSpellTypeName(spell.Type);

        List<string> lines = new() { levelText, expText };
        if (!string.IsNullOrEmpty(manaText))
            lines.Add(manaText);
        lines.Add(typeText);

        // Calculate tooltip dimensions
        float width = 0;
        float totalHeight = 0;
        List<float> lineHeights = new();

        foreach (string line in lines)
        {
            Vector2 size = font.MeasureString(line);
            lineHeights.Add(size.Y);
            width = Math.Max(width, size.X);
            // Each line adds its height plus 2, matching the advance used when drawing.
            totalHeight += size.Y + 2;
        }

        width += 16;
        float height = totalHeight + 12;

        // Clamp to screen bounds
        var viewport = spriteBatch.GraphicsDevice.Viewport;
        float tooltipX = Math.Max(0, Math.Min(position.X, viewport.Width - width));
        float tooltipY = Math.Max(0, Math.Min(position.Y, viewport.Height - height));

        // Background
        spriteBatch.Draw(pixel, new Rectangle((int)tooltipX, (int)tooltipY, (int)width, (int)height),
            _theme.Palette.ParchmentDark);

        DrawRectOutline(spriteBatch, pixel, (int)tooltipX, (int)tooltipY, (int)width, (int)height,
            _theme.Palette.GoldDeep, 1);

        // Draw text
        float textX = tooltipX + 8;
        float textY = tooltipY + 4;

        Color[] colors = {
            new(255, 220, 150),  // Level name - gold
            Color.White,         // EXP - white
            new(100, 180, 255),  // Mana - blue
            new(150, 200, 150)   // Type - green
        };

        // Colour is chosen by line position, capped at the last entry when there are more lines
        // than colours.
        for (int i = 0; i < lines.Count; i++)
        {
            font.DrawText(spriteBatch, lines[i], new Vector2(textX, textY),
                colors[Math.Min(i, colors.Length - 1)]);
            textY += lineHeights[i] + 2;
        }
    }

    /// <summary>
    /// Display names for spell categories; any type not listed shows as 'Skill'.
    /// </summary>
    private string GetSpellTypeName(MagicSort type) => type switch
    {
        MagicSort.Attack => "Physical Skill",
        MagicSort.JumpAttack => "Jump Attack",
        MagicSort.MagicOfAttack => "Buff",
        MagicSort.DefenceMagic => "Debuff",
        MagicSort.Recruit => "Recovery",
        MagicSort.Hide => "Healing",
        MagicSort.ExperienceSkill => "XP Skill",
        MagicSort.Scatter => "AoE Attack",
        MagicSort.Attached => "Sector Attack",
        MagicSort.Chant => "Line Attack",
        MagicSort.CircleRow => "Cross Attack",
        MagicSort.TransformationAttack => "Transformation",
        _ => "Skill"
    };

    /// <summary>
    /// Category colours for spell types; unlisted types get a muted blue.
    /// </summary>
    private Color GetSpellTypeColor(MagicSort type) => type switch
    {
        MagicSort.Attack => new Color(180, 60, 60),
        MagicSort.JumpAttack => new Color(200, 80, 80),
        MagicSort.MagicOfAttack => new Color(60, 120, 180),
        MagicSort.DefenceMagic => new Color(120, 60, 180),
        MagicSort.Recruit => new Color(60, 180, 120),
        MagicSort.Hide => new Color(180, 180, 60),
        MagicSort.ExperienceSkill => new Color(255, 215, 0),
        _ => new Color(80, 100, 140)
    };

    /// <summary>
    /// Magic covers the four listed types, XP only ExperienceSkill, and Skill everything that is
    /// neither, found by reusing the Magic test; the three sub-tabs therefore put every spell in
    /// exactly one group.
    /// </summary>
    private bool FilterSpell(Spell spell, MagicSubTab subTab)
    {
        return subTab switch
        {
            MagicSubTab.Skill => spell.Type != MagicSort.ExperienceSkill && !FilterSpell(spell, MagicSubTab.Magic),
            MagicSubTab.Magic => spell.Type == MagicSort.MagicOfAttack ||
                       spell.Type == MagicSort.DefenceMagic ||
                       spell.Type == MagicSort.Recruit ||
                       spell.Type == MagicSort.Hide,
            MagicSubTab.XP => spell.Type == MagicSort.ExperienceSkill,
            _ => true
        };
    }

    private void DrawBottomButtons(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
    {
    }

    /// <summary>
    /// Filter-style button: selected shows gold text, otherwise hover follows the last saved mouse
    /// state.
    /// </summary>
    private void DrawButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
        int x, int y, int width, int height, string text, bool selected)
    {
        Rectangle buttonRect = new(x, y, width, height);
        int mx = _previousMouseState.X;
        int my = _previousMouseState.Y;
        bool hovered = buttonRect.Contains(mx, my);

        ProceduralUI.ButtonState state = selected ? ProceduralUI.ButtonState.Selected
            : hovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawButton(spriteBatch, pixel, buttonRect, _theme.Palette, state);
        // Text is measured and drawn with the title font at size 11 when one exists, otherwise
        // with the font passed in.
        SpriteFontBase measureFont = Game1.Instance?.CinzelFontSystem?.GetFont(11f) ?? font;
        Vector2 size = measureFont.MeasureString(text);
        ProceduralUI.DrawTextSmooth(spriteBatch, measureFont, text,
            new Vector2(x + (width - size.X) / 2f, y + (height - size.Y) / 2f - 1f),
            selected ? _theme.Palette.Gold : _theme.Palette.InkDark);
    }

    /// <summary>
    /// Fixed 18-pixel square button with centred gold text and a hover state.
    /// </summary>
    private void DrawSmallButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
        int x, int y, string text)
    {
        Rectangle rect = new(x, y, SmallButtonSize, SmallButtonSize);
        int mx = _previousMouseState.X;
        int my = _previousMouseState.Y;
        bool hovered = rect.Contains(mx, my);

        ProceduralUI.DrawButton(spriteBatch, pixel, rect, _theme.Palette, hovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal);
        SpriteFontBase measureFont = Game1.Instance?.CinzelFontSystem?.GetFont(11f) ?? font;
        Vector2 size = measureFont.MeasureString(text);
        ProceduralUI.DrawTextSmooth(spriteBatch, measureFont, text,
            new Vector2(x + (18 - size.X) / 2f, y + (18 - size.Y) / 2f - 1f), _theme.Palette.Gold);
    }

    /// <summary>
    /// Draws a label and, 8 pixels past its measured width, the value.
    /// </summary>
    private void DrawLabelValue(SpriteBatch spriteBatch, SpriteFontBase font,
        int x, int y, string label, string value, Color labelColor, Color valueColor)
    {
        font.DrawText(spriteBatch, label, new Vector2(x, y), labelColor);
        Vector2 labelSize = font.MeasureString(label);
        font.DrawText(spriteBatch, value, new Vector2(x + labelSize.X + 8, y), valueColor);
    }

    /// <summary>
    /// Four strips of the given thickness along the inside of the rectangle's edges.
    /// </summary>
    private void DrawRectOutline(SpriteBatch spriteBatch, Texture2D pixel,
        int x, int y, int width, int height, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
        spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
    }

    /// <summary>
    /// Plots each pixel within the radius of the centre as its own 1x1 draw; radius 2 gives 13
    /// pixels.
    /// </summary>
    private void DrawFilledCircle(SpriteBatch spriteBatch, Texture2D pixel,
        int centerX, int centerY, int radius, Color color)
    {
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (dx * dx + dy * dy <= radius * radius)
                {
                    spriteBatch.Draw(pixel, new Rectangle(centerX + dx, centerY + dy, 1, 1), color);
                }
            }
        }
    }

    /// <summary>
    /// Plots a point every 0.05 radians, about 126 per ring, for each ring from radius down to
    /// radius - thickness + 1.
    /// </summary>
    private void DrawCircleOutline(SpriteBatch spriteBatch, Texture2D pixel,
        int centerX, int centerY, int radius, Color color, int thickness)
    {
        for (int t = 0; t < thickness; t++)
        {
            int r = radius - t;
            for (float angle = 0; angle < MathF.PI * 2; angle += 0.05f)
            {
                int x = (int)(centerX + r * MathF.Cos(angle));
                int y = (int)(centerY + r * MathF.Sin(angle));
                spriteBatch.Draw(pixel, new Rectangle(x, y, 1, 1), color);
            }
        }
    }

    /// <summary>
    /// Maps the numeric class value to a display name; unknown values show as 'Class N'.
    /// </summary>
    private string GetClassName(CharacterClass charClass)
    {
        int classValue = (int)charClass;
        return classValue switch
        {
            10 => "Intern Trojan",
            11 => "Trojan",
            12 => "Tiger Trojan",
            13 => "Dragon Trojan",
            14 => "Trojan Master",
            15 => "Trojan Star",
            20 => "Intern Warrior",
            21 => "Warrior",
            22 => "Tiger Warrior",
            23 => "Dragon Warrior",
            24 => "Warrior Master",
            25 => "Warrior Star",
            40 => "Intern Archer",
            41 => "Archer",
            42 => "Tiger Archer",
            43 => "Dragon Archer",
            44 => "Archer Master",
            45 => "Archer Star",
            50 => "Intern Ninja",
            51 => "Ninja",
            52 => "Tiger Ninja",
            53 => "Dragon Ninja",
            54 => "Ninja Master",
            55 => "Ninja Star",
            60 => "Intern Monk",
            61 => "Monk",
            62 => "Tiger Monk",
            63 => "Dragon Monk",
            64 => "Monk Master",
            65 => "Monk Star",
            70 => "Intern Pirate",
            71 => "Pirate",
            72 => "Tiger Pirate",
            73 => "Dragon Pirate",
            74 => "Pirate Master",
            75 => "Pirate Star",
            100 => "Intern Taoist",
            101 => "Taoist",
            132 => "Fire Taoist",
            133 => "Fire Taoist Master",
            134 => "Fire Taoist Star",
            135 => "Fire Taoist Legend",
            142 => "Water Taoist",
            143 => "Water Taoist Master",
            144 => "Water Taoist Star",
            145 => "Water Taoist Legend",
            _ => $"Class {classValue}"
        };
    }

    /// <summary>
    /// Optional modern preview renderer. Returns true if it drew the character,
    /// in which case the legacy character model is not drawn.
    /// </summary>
    public Func<Player, bool>? DrawModernPreview { get; set; }

    /// <summary>
    /// Renders the character preview to a render target.
    /// Should be called during the 3D pass (before SpriteBatch.Begin).
    /// </summary>
    public void RenderCharacterPreview(GraphicsDevice graphicsDevice,
        CharacterModelManager characterModelManager, float deltaTime, SkinnedModelRenderer? skinnedRenderer = null)
    {
        // Early exit if preview rendering has been disabled due to previous failures
        if (_previewRenderingDisabled)
            return;

        // Skip if equipment tab isn't active or player isn't set
        if (!IsEquipmentTabActive || _player == null)
            return;

        // Original graphics state, restored after rendering the preview.
        RenderTargetBinding[]? previousTargets = null;
        // Every piece of device state changed below is saved first so the main scene renders as
        // before once the preview is done.
        Viewport previousViewport = default;
        BlendState? previousBlendState = null;
        DepthStencilState? previousDepthState = null;
        RasterizerState? previousRasterizerState = null;
        SamplerState? previousSampler = null;
        Rectangle previousScissor = default;
        Matrix? prevSkinnedView = null;
        Matrix? prevSkinnedProj = null;
        // Restoration runs only once saving has finished, so a failure while reading state does
        // not apply half-read values.
        bool stateSaved = false;

        try
        {
            // Save previous state
            previousTargets = graphicsDevice.GetRenderTargets();
            previousViewport = graphicsDevice.Viewport;
            previousBlendState = graphicsDevice.BlendState;
            previousDepthState = graphicsDevice.DepthStencilState;
            previousRasterizerState = graphicsDevice.RasterizerState;
            previousSampler = graphicsDevice.SamplerStates[0];
            previousScissor = graphicsDevice.ScissorRectangle;
            // The skinned renderer's view and projection are saved as well and put back
            // afterwards.
            if (skinnedRenderer != null)
            {
                prevSkinnedView = skinnedRenderer.View;
                prevSkinnedProj = skinnedRenderer.Projection;
            }
            stateSaved = true;

            // Create render target if needed
            if (_characterPreviewRT == null ||
                _characterPreviewRT.IsDisposed ||
                _characterPreviewRT.Width != PreviewWidth ||
                _characterPreviewRT.Height != PreviewHeight)
            {
                // The target is rebuilt when missing, disposed or of another size; the old one is
                // disposed first.
                _characterPreviewRT?.Dispose();

                // Depth24 gives the 3D model its own depth buffer inside the target.
                _characterPreviewRT = new RenderTarget2D(
                    graphicsDevice,
                    PreviewWidth,
                    PreviewHeight,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.Depth24
                );
            }

            // Set render target to our preview texture
            graphicsDevice.SetRenderTarget(_characterPreviewRT);
            graphicsDevice.Viewport = new Viewport(0, 0, PreviewWidth, PreviewHeight);
            // Cleared to transparent so only the character shows over the window background.
            graphicsDevice.Clear(Color.Transparent);

            // Orthographic camera frustum matching the preview's aspect ratio
            float halfFrustumX = 150.0f;
            // Vertical half-size follows the target's aspect: 150 * 360 / 200 = 270.
            float halfFrustumY = halfFrustumX * PreviewHeight / PreviewWidth;

            // Vertical offset to center character in frame
            float cameraHeight = 50.0f; // Height above ground
            // 270 / 360 * 40 = 30, so the camera sits at height 80, at z = 200, looking straight
            // ahead at (0, 80, 0).
            float verticalOffset = halfFrustumY / PreviewHeight * 40.0f;

            // Camera positioned in front of the character
            Vector3 cameraPosition = new Vector3(0, cameraHeight + verticalOffset, 200);
            // Looking straight at the character at the same height
            Vector3 target = new Vector3(0, cameraHeight + verticalOffset, 0);

            // Camera and Begin come before the clone sync and the optional modern renderer, so
            // either path draws into this target with this camera; an early return from the modern
            // path still runs the finally block that restores state.
            characterModelManager.SetOrthographicCamera(halfFrustumX, halfFrustumY, cameraPosition, target);

            // Begin rendering into this render target.
            characterModelManager.Begin();

            // Update preview clone with latest player equipment.
            SyncPreviewClone();

            // Modern path: if the modern preview renderer drew the character, stop here.
            if (DrawModernPreview?.Invoke(_previewClone) == true)
                return;

            // Ensure character animation is updating (use delta time for smooth animation)
            var characterInstance = characterModelManager.GetOrCreateCharacter(_previewClone);
            // Advances the clone's animation by the frame time before drawing.
            characterInstance.Update(deltaTime, true);

            // Draw character centered at origin (position Y=0 since we offset camera instead)
            characterModelManager.DrawCharacter(_previewClone, Vector3.Zero, MathF.PI, 1.0f, false);
        }
        catch (Exception ex)
        {
            // Mark preview as failed so we don't attempt to render again
            _previewRenderingDisabled = true;
            // Any failure turns preview rendering off and logs the message; device state is still
            // restored in finally.
            RenraDex.Core.LogFile.Write($"[StatusWindow] Preview rendering DISABLED due to error: {ex.Message}");
        }
        finally
        {
            // Restore graphics state only when we actually saved it.
            if (stateSaved)
            {
                // Restoration has its own try, so a failure here also disables the preview instead
                // of propagating.
                try
                {
                    // An empty binding list means the back buffer was bound, which binding null
                    // restores.
                    if (previousTargets == null || previousTargets.Length == 0)
                        graphicsDevice.SetRenderTarget(null);
                    else
                        graphicsDevice.SetRenderTargets(previousTargets);
                    graphicsDevice.Viewport = previousViewport;
                    // Null saved states are replaced with fixed fallback states.
                    graphicsDevice.BlendState = previousBlendState ?? BlendState.AlphaBlend;
                    graphicsDevice.DepthStencilState = previousDepthState ?? DepthStencilState.Default;
                    graphicsDevice.RasterizerState = previousRasterizerState ?? RasterizerState.CullCounterClockwise;
                    graphicsDevice.SamplerStates[0] = previousSampler ?? SamplerState.LinearClamp;
                    graphicsDevice.ScissorRectangle = previousScissor;
                    // Restore skinned renderer camera
                    if (skinnedRenderer != null && prevSkinnedView.HasValue && prevSkinnedProj.HasValue)
                        skinnedRenderer.SetViewProjection(prevSkinnedView.Value, prevSkinnedProj.Value);
                }
                catch (Exception ex)
                {
                    _previewRenderingDisabled = true;
                    RenraDex.Core.LogFile.Write($"[StatusWindow] Preview DISABLED - state restoration failed: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Keep the dedicated preview clone synchronized with the authoritative player equipment.
    /// The clone has a reserved UID so it never changes presentation/animation state in the
    /// real game world cache.
    /// </summary>
    private void SyncPreviewClone()
    {
        // Copies only appearance fields from the player onto one reused clone, so the preview
        // follows equipment changes without drawing the player's own instance.
        if (_player == null)
            return;

        // Created once, with the reserved UID, on first use.
        _previewClone ??= new Player { UID = PreviewCloneUID };

        _previewClone.Mesh = _player.Mesh;
        _previewClone.Body = _player.Body;
        _previewClone.Face = _player.Face;
        _previewClone.Hair = _player.Hair;
        _previewClone.HeadGear = _player.HeadGear;
        _previewClone.Armor = _player.Armor;
        _previewClone.RightWeapon = _player.RightWeapon;
        _previewClone.LeftWeapon = _player.LeftWeapon;
        _previewClone.Garment = _player.Garment;
        _previewClone.Steed = 0;  // Never render a steed in the preview.
        _previewClone.ColorArmor = _player.ColorArmor;
        _previewClone.ColorShield = _player.ColorShield;
        _previewClone.ColorHelmet = _player.ColorHelmet;
        _previewClone.TransformationID = _player.TransformationID;
        _previewClone.Name = _player.Name;
        _previewClone.Class = _player.Class;
    }

    /// <summary>
    /// Returns the target even when stale or disposed; DrawEquipmentTab checks IsDisposed before
    /// drawing.
    /// </summary>
    public Texture2D? GetCharacterPreviewTexture()
    {
        return _characterPreviewRT;
    }

    public void DisposePreview()
    {
        // With the field null, the next RenderCharacterPreview builds a new target.
        _characterPreviewRT?.Dispose();
        _characterPreviewRT = null;
    }

    // --- IUiSurface adapter ---
    bool IUiSurface.UiVisible => IsVisible;
    /// <summary>
    /// Extends 16 pixels above the panel to include the title cartouche; the drag band is that
    /// 16-pixel strip, starting 8 pixels in and 56 pixels narrower than these bounds.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new(_windowX, _windowY - 16, WindowWidth, WindowHeight + 16);
    // Header band above the window, inset from the corners.
    Rectangle IUiSurface.UiDragBounds =>
        new(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y,
            Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
    /// <summary>
    /// Moves by the given delta without clamping; ConstrainToScreen or a later title-bar drag
    /// brings it back on screen.
    /// </summary>
    void IUiSurface.UiMove(Point d) { _windowX += d.X; _windowY += d.Y; }
}
