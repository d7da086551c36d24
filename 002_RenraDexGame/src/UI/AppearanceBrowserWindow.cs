/*
 * Shows a draggable four-tab window (Body, Armor, Helm, Hair) that lists fixed body types plus the
 * armor, helmet and hair entries read from the model configs, and raises an event when a row is
 * clicked. Initialize builds the item icon loader and fills an unfiltered master list for each of
 * the three config-driven tabs. The Apply*Filter methods rebuild a filtered copy of each list from
 * the shared search text. Update reads mouse and keyboard each frame against the previous frame's
 * input to detect fresh presses, and records hover, scroll and selection state. Draw paints the
 * window from that state using the same geometry constants, so hit areas in Update and drawn areas
 * in Draw must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FontStashSharp;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Character appearance browser — proper UI window for testing body types,
    /// armor meshes, helmets and hair.  Lists every armor loaded in the armor config and
    /// allows selecting a specific mesh to equip on the user character.
    /// </summary>
    public class AppearanceBrowserWindow : IUiSurface
    {
        /// <summary>
        /// Top of the body-type list, relative to the window; it sits just below the tab bar (title
        /// 36 + tabs 30 = 66), in the space the other tabs use for their search bar.
        /// </summary>
        private static readonly int BodyListStartY = 70;
        /// <summary>
        /// Top of the armor, helmet and hair lists. The search bar drawn by DrawSearchBar spans
        /// y+68 to y+96, so these lists begin 6 px below it.
        /// </summary>
        private static readonly int ArmorListStartY = 102;
        /// <summary>
        /// Exactly VisibleRows rows of RowHeight + RowPadding: 10 × (42 + 2) = 440, so row
        /// hit-testing in Update and row drawing cover the same area.
        /// </summary>
        private static readonly int ListHeight = 440;
        /// <summary>
        /// Evaluates to 102 + 440 + 48 = 590. It can use FooterHeight, declared further down,
        /// because that is a const; the two static readonly fields it reads are declared above it
        /// and are already set when it is initialized.
        /// </summary>
        private static readonly int WindowHeight = ArmorListStartY + ListHeight + FooterHeight;
        private const int WindowWidth = 340;
        /// <summary>
        /// Height of the drag strip in Update and the offset at which tabs begin; DrawTabBar and
        /// DrawSearchBar use the literal 36 for the same position, so they must change together.
        /// </summary>
        private const int TitleBarHeight = 36;
        private const int TabBarHeight = 30;
        /// <summary>
        /// Used only as the height of the title cartouche drawn above the window; the search field
        /// itself is 28 px tall.
        /// </summary>
        private const int SearchBarHeight = 32;
        private const int BorderWidth = 2;
        /// <summary>
        /// Rows repeat every RowHeight + RowPadding = 44 px in both Update and the Draw methods.
        /// </summary>
        private const int RowHeight = 42;
        private const int RowPadding = 2;
        private const int IconSize = 38;
        /// <summary>
        /// Rows shown at once in each list; it is also the number of colour buttons (indices 0–9)
        /// in the armor and helmet footers and the basis of every scroll limit.
        /// </summary>
        private const int VisibleRows = 10;
        private const int ListPadX = 8;
        private const int ColorPanelHeight = 36;
        /// <summary>
        /// Height of the footer below the list that holds the colour buttons; it is also used as
        /// the 48 px x offset at which the first colour button starts.
        /// </summary>
        private const int FooterHeight = 48;

        /// <summary>
        /// Body is the initial tab. It is the only tab with no search bar, and its hover state
        /// lives in _hoveredRow, which the Armor tab also uses.
        /// </summary>
        private Tab _activeTab = Tab.Body;
        /// <summary>
        /// The four tab hover flags are recomputed from the mouse position on every visible Update
        /// and read by DrawTabBar.
        /// </summary>
        private bool _bodyTabHovered;
        private bool _armorTabHovered;
        private bool _helmTabHovered;
        private bool _hairTabHovered;
        private bool _isVisible;
        /// <summary>
        /// Top-left of the panel in screen pixels. Every hit-test and draw position is recomputed
        /// from it each frame, so moving it moves the whole window.
        /// </summary>
        private Vector2 _position;
        /// <summary>
        /// True from a fresh press inside the title strip until the left button is released;
        /// _dragOffset holds the cursor's position inside the window at the moment of the press.
        /// </summary>
        private bool _isDragging;
        private Vector2 _dragOffset;
        /// <summary>
        /// Previous frame's input, compared with the current input to detect fresh presses. Update
        /// stores these at its end and on the close-button early return.
        /// </summary>
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;
        /// <summary>
        /// On the Armor tab this is an index into _filteredArmors; on the Body tab it is 0–3 into
        /// BodyTypes. -1 means no row is hovered.
        /// </summary>
        private int _hoveredRow = -1;
        /// <summary>
        /// First visible armor row. The wheel handler keeps it within 0..max(0, count −
        /// VisibleRows), and ApplyFilter resets it to 0.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// Search text shared by the Armor, Helm and Hair tabs. Opening any of those tabs clears
        /// it, and HandleTextInput caps it at 20 characters.
        /// </summary>
        private string _filterText = "";
        /// <summary>
        /// Colour index 0–9 picked in the footer. The Armor and Helm tabs share it, and it is sent
        /// with both selection events. It starts at 0.
        /// </summary>
        private ushort _selectedColor;
        /// <summary>
        /// Index of the colour button under the cursor on the Armor or Helm tab, or -1; it only
        /// affects how the buttons are drawn.
        /// </summary>
        private int _hoveredColorBtn = -1;
        private bool _closeButtonHovered;
        /// <summary>
        /// Body type code marked as Current on the Body tab. It is 0 until set, and no entry in
        /// BodyTypes uses 0, so no row is marked until a click or a SetCurrentBodyType call.
        /// </summary>
        private int _currentBodyType;

        // Armor data
        private List<ArmorEntry> _allArmors = new();
        /// <summary>
        /// Each list has a master copy filled once by Initialize and a filtered copy rebuilt by the
        /// Apply*Filter methods. Drawing and hit-testing read only the filtered copies, and the
        /// hover fields hold indices into them.
        /// </summary>
        private List<ArmorEntry> _filteredArmors = new();
        private List<ArmorEntry> _allHelmets = new();
        private List<ArmorEntry> _filteredHelmets = new();

        // Helmet browse state
        private int _hoveredHelmetRow = -1;
        /// <summary>
        /// Helmet scrolling is independent of the armor list, so switching tabs keeps each list's
        /// page until its filter is re-applied.
        /// </summary>
        private int _helmetScrollOffset;

        // Hair data
        private List<HairEntry> _allHairs = new();
        private List<HairEntry> _filteredHairs = new();

        // Hair browse state
        private int _hoveredHairRow = -1;
        /// <summary>
        /// Hair list offset, clamped and reset the same way as the armor and helmet offsets.
        /// </summary>
        private int _hairScrollOffset;

        // Callbacks
        public event Action<int>? OnBodyTypeSelected;
        /// <summary>
        /// Raised with the clicked armor's item ID, not its mesh ID, together with the currently
        /// selected colour index.
        /// </summary>
        public event Action<int, ushort>? OnArmorSelected;
        /// <summary>
        /// Raised with the clicked helmet's item ID and the same shared colour index as the armor
        /// event.
        /// </summary>
        public event Action<int, ushort>? OnHelmetSelected;
        /// <summary>
        /// Raised with the hair code parsed from the last three digits of the mesh ID; for example,
        /// mesh 1119305 gives 305.
        /// </summary>
        public event Action<ushort>? OnHairSelected;

        public bool IsVisible => _isVisible;

        // Item icon loader
        private ItemIconLoader? _iconLoader;

        /// <summary>
        /// Fixed choices shown on the Body tab, in this display order. The int is the code passed
        /// to OnBodyTypeSelected and compared with _currentBodyType to mark the Current row.
        /// </summary>
        private static readonly (string Name, int BodyType)[] BodyTypes = new[]
        {
            ("Small Female", 2001),
            ("Big Female", 2002),
            ("Small Male", 1003),
            ("Big Male", 1004),
        };

        /// <summary>
        /// Supplies the palette and the panel effect and textures that every Draw method uses.
        /// </summary>
        private readonly Theme _theme;

        /// <summary>
        /// Only sets the theme and a default position of (50, 80). The lists and the icon loader
        /// stay empty until Initialize runs, so before then Draw shows the empty-state text and
        /// placeholder icons.
        /// </summary>
        public AppearanceBrowserWindow(Theme theme)
        {
            _position = new Vector2(50, 80);
            _theme = theme;
        }

        /// <summary>
        /// Must run before the window is useful: it builds the icon loader and fills the three
        /// master lists. A null configManager leaves the armor, helmet and hair lists empty, and
        /// the Body tab still works.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath, ModelConfigManager? configManager)
        {
            var textureLoader = new TextureLoader(graphicsDevice);
            // Texture callback handed to the icon loader. It tries the content manager first, then
            // a direct file load, and premultiplies alpha on success. It returns null if either
            // load throws, or if neither source yields a texture.
            Func<string, Texture2D?> textureLoaderFunc = (path) =>
            {
                try
                {
                    // Use content manager for content-relative paths
                    if (RenraDex.Game.Content.GameContentManager.IsInitialized)
                    {
                        // Content-relative path: everything after the first "Content" and any
                        // slashes that follow it. For example, "root/Content/items/a.dds" becomes
                        // "items/a.dds". The prefix is stripped only when the path contains
                        // "Content" in exactly that case, because Contains here is case-sensitive
                        // even though IndexOf is not.
                        string relativePath = path;
                        // Strip any root path prefix to get content-relative path
                        if (path.Contains("Content"))
                        {
                            int idx = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            if (idx >= 0)
                                relativePath = path.Substring(idx + "Content".Length).TrimStart('\\', '/');
                        }
                        // Turns backslashes into forward slashes, so Windows-style paths reach the
                        // content manager in one form.
                        relativePath = relativePath.Replace('\\', '/');
                        
                        var tex = textureLoader.LoadTextureFromContent(relativePath);
                        if (tex != null)
                            return textureLoader.EnsurePremultiplied(tex, true);
                    }
                    
                    // Fallback: try absolute path
                    if (RenraDex.Core.Content.ContentFile.Exists(path))
                    {
                        // Reached when the content manager is not initialized or returned null.
                        // The original, unmodified path is loaded here.
                        var tex = textureLoader.LoadTexture(path);
                        if (tex != null)
                            return textureLoader.EnsurePremultiplied(tex, true);
                    }
                }
                catch { }
                // Any failure, including an exception inside either loader, yields null, so the
                // icon loader sees the icon as missing.
                return null;
            };

            // Three setup routes, tried in order: INI text read through the content manager, the
            // same INI on disk under contentRootPath, and finally a plain scan of the items
            // folder.
            _iconLoader = new ItemIconLoader();

            // Try to load from Content first
            string? itemMinIconIni = RenraDex.Game.Content.GameContentManager.ReadText("config/ItemMinIcon.ini");
            // ReadText gives null when the INI is not available through the content manager, and
            // that sends setup to the on-disk routes.
            if (itemMinIconIni != null)
            {
                _iconLoader.InitializeWithAniContent(itemMinIconIni, contentRootPath, textureLoaderFunc);
            }
            else
            {
                // Fallback to absolute path
                string itemMinIconPath = Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
                // The existence check picks between the on-disk INI and the folder scan.
                if (RenraDex.Core.Content.ContentFile.Exists(itemMinIconPath))
                {
                    _iconLoader.InitializeWithAni(itemMinIconPath, contentRootPath, textureLoaderFunc);
                }
                else
                {
                    string itemFolder = Path.Combine(contentRootPath, "items");
                    _iconLoader.Initialize(itemFolder, textureLoaderFunc);
                }
            }

            // Collect all armors from the armor config
            LoadArmors(configManager);
            // Collect all helmets from the armor config
            LoadHelmets(configManager);

            // Collect hair assets from the object mesh config (7-digit mesh IDs with 119 after the first digit)
            LoadHairs(configManager);
        }

        /// <summary>
        /// Builds the armor list from every equipment definition whose first part has a positive
        /// mesh ID, skips definitions that IsHelmetMeshId accepts, sorts by mesh ID, and runs
        /// ApplyFilter so the filtered copy matches.
        /// </summary>
        private void LoadArmors(ModelConfigManager? configManager)
        {
            _allArmors.Clear();
            // Returns before ApplyFilter, so a missing config leaves the master list empty and the
            // filtered list is not rebuilt by this call.
            if (configManager?.ArmorConfig == null) return;

            var seenIds = new HashSet<int>();
            var entries = new List<ArmorEntry>();

            foreach (var kvp in configManager.ArmorConfig.Equipment)
            {
                var def = kvp.Value;
                // A definition with no parts has no mesh to show, so it gets no row.
                if (def.Parts.Count == 0) continue;

                // Only the first part's mesh is considered; later parts of a multi-part definition
                // do not affect the list.
                int meshId = def.Parts[0].MeshId;
                if (meshId <= 0) continue;
                // Deduplication is by mesh ID, so several items sharing one mesh appear as a
                // single row, taken from the first one enumerated. The mesh ID is recorded before
                // the helmet test below, so a helmet enumerated first also claims that mesh ID in
                // this set.
                if (!seenIds.Add(meshId)) continue; // skip duplicates

                // Exclude helmet meshes from the armor list (they belong in the Helm tab)
                if (IsHelmetMeshId(def.ItemId)) continue;

                // Reached only for definitions whose item ID fails the helmet test. The display
                // name comes from the item type table when the ID is found; otherwise it stays
                // null and the row shows "Armor {ItemId}".
                var itemType = ItemTypeLoader.GetItemType((uint)def.ItemId);
                entries.Add(new ArmorEntry
                {
                    ItemId = def.ItemId,
                    MeshId = meshId,
                    DisplayName = itemType?.DisplayName,
                });
            }

            // Ascending mesh-ID order is the order the list shows when no filter is set.
            entries.Sort((a, b) => a.MeshId.CompareTo(b.MeshId));
            _allArmors = entries;
            ApplyFilter();
        }

        /// <summary>
        /// Same steps as LoadArmors with the helmet test inverted. It keeps only definitions whose
        /// item ID IsHelmetMeshId accepts, dedupes by first-part mesh ID with its own set, sorts by
        /// mesh ID and refreshes the filtered copy.
        /// </summary>
        private void LoadHelmets(ModelConfigManager? configManager)
        {
            _allHelmets.Clear();
            if (configManager?.ArmorConfig == null) return;

            var seenIds = new HashSet<int>();
            var entries = new List<ArmorEntry>();

            foreach (var kvp in configManager.ArmorConfig.Equipment)
            {
                var def = kvp.Value;
                if (def.Parts.Count == 0) continue;

                int meshId = def.Parts[0].MeshId;
                if (meshId <= 0) continue;
                if (!seenIds.Add(meshId)) continue;

                // For example, item ID 1141005 gives part index 141, so it is kept here while
                // LoadArmors drops it.
                if (!IsHelmetMeshId(def.ItemId)) continue;

                var itemType = ItemTypeLoader.GetItemType((uint)def.ItemId);
                entries.Add(new ArmorEntry
                {
                    ItemId = def.ItemId,
                    MeshId = meshId,
                    DisplayName = itemType?.DisplayName,
                });
            }

            entries.Sort((a, b) => a.MeshId.CompareTo(b.MeshId));
            _allHelmets = entries;
            ApplyHelmetFilter();
        }

        /// <summary>
        /// Builds the hair list from the ObjConfig mesh paths whose IDs pass the digit test below,
        /// with one entry per distinct non-zero hair code, sorted by that code.
        /// </summary>
        private void LoadHairs(ModelConfigManager? configManager)
        {
            _allHairs.Clear();
            if (configManager?.ObjConfig == null) return;

            var seenHairIds = new HashSet<ushort>();
            var entries = new List<HairEntry>();

            // Scan all ObjConfig mesh IDs for hair meshes
            // Hair mesh IDs are 7 digits with "119" at positions 1-3
            foreach (var kvp in configManager.ObjConfig.MeshPaths)
            {
                int meshId = kvp.Key;
                string meshPath = kvp.Value;

                // The test works on the decimal string, so any ID that is not exactly seven
                // characters long drops out at the length check.
                string meshIdStr = meshId.ToString();
                if (meshIdStr.Length != 7) continue;
                if (meshIdStr.Substring(1, 3) != "119") continue; // hair range

                // Extract hair code from last 3 digits
                string hairCode = meshIdStr.Substring(4, 3);
                // The code is the three characters after the "119" group, read as 0–999; the
                // all-zero code is skipped next.
                if (!ushort.TryParse(hairCode, out ushort serverHairId)) continue;
                if (serverHairId == 0) continue;
                // The first mesh enumerated for a given hair code wins. IDs that differ only in
                // their leading digit map to the same code, and the later ones are dropped.
                if (!seenHairIds.Add(serverHairId)) continue;

                // The hundreds digit is the colour and the last two digits are the style. Code 305
                // (from mesh 1119305) gives colour 3, style 5 and the name "Hair Style 5 (Color
                // 3)".
                int color = serverHairId / 100;
                int style = serverHairId % 100;

                string displayName = $"Hair Style {style} (Color {color})";

                entries.Add(new HairEntry
                {
                    ServerHairId = serverHairId,
                    Color = color,
                    Style = style,
                    DisplayName = displayName,
                    MeshPath = meshPath,
                });
            }

            // Sorting by code groups entries by colour first, then by style within each colour.
            entries.Sort((a, b) => a.ServerHairId.CompareTo(b.ServerHairId));
            _allHairs = entries;
            ApplyHairFilter();
        }

        /// <summary>
        /// Derives a three-digit part index and accepts 111–118, 123, 141–148 or 170. From a
        /// million upward it takes the thousands group: 1141005 → 1141 % 1000 = 141 → true. Below a
        /// million it takes everything above the thousands: 123456 → 123 → true, and 5000 → 5 →
        /// false. Zero and negatives return false.
        /// </summary>
        private static bool IsHelmetMeshId(int meshId)
        {
            if (meshId <= 0) return false;
            int partIndex = (meshId / 1000) % 1000;
            if (meshId < 1000000)
                partIndex = meshId / 1000;
            return (partIndex >= 111 && partIndex <= 118) ||
                   partIndex == 123 ||
                   (partIndex >= 141 && partIndex <= 148) ||
                   partIndex == 170;
        }

        /// <summary>
        /// Rebuilds _filteredArmors from _allArmors. A blank filter gives a full copy; otherwise it
        /// keeps entries whose mesh ID, item ID or display name contains the trimmed text, ignoring
        /// case. Scroll and hover reset because old indices may be out of range for the new list.
        /// </summary>
        private void ApplyFilter()
        {
            if (string.IsNullOrWhiteSpace(_filterText))
            {
                // A new list rather than the same reference, so the filtered copy is never the
                // master list object itself.
                _filteredArmors = new List<ArmorEntry>(_allArmors);
            }
            else
            {
                string filter = _filterText.Trim();
                // Matching is by substring on the decimal numbers as well as the name, so typing
                // "14" keeps every entry with "14" anywhere in its mesh ID or item ID.
                _filteredArmors = _allArmors.Where(a =>
                    a.MeshId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || (a.DisplayName != null && a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    || a.ItemId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }
            _scrollOffset = 0;
            _hoveredRow = -1;
        }

        /// <summary>
        /// Same matching rules as ApplyFilter, applied to the helmet lists; it resets only the
        /// helmet scroll and hover.
        /// </summary>
        private void ApplyHelmetFilter()
        {
            if (string.IsNullOrWhiteSpace(_filterText))
            {
                _filteredHelmets = new List<ArmorEntry>(_allHelmets);
            }
            else
            {
                string filter = _filterText.Trim();
                _filteredHelmets = _allHelmets.Where(a =>
                    a.MeshId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || (a.DisplayName != null && a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    || a.ItemId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }
            _helmetScrollOffset = 0;
            _hoveredHelmetRow = -1;
        }

        /// <summary>
        /// Matches the trimmed text against the hair code, the generated name and the style number,
        /// ignoring case. The name already contains the style and colour numbers, so typing "5"
        /// matches style 5, colour 5 and any code containing a 5.
        /// </summary>
        private void ApplyHairFilter()
        {
            if (string.IsNullOrWhiteSpace(_filterText))
            {
                _filteredHairs = new List<HairEntry>(_allHairs);
            }
            else
            {
                string filter = _filterText.Trim();
                _filteredHairs = _allHairs.Where(a =>
                    a.ServerHairId.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || a.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || a.Style.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }
            _hairScrollOffset = 0;
            _hoveredHairRow = -1;
        }

        /// <summary>
        /// Opening resets every list's scroll and hover, clears the shared filter and rebuilds all
        /// three filtered lists. Closing changes nothing else, so the active tab, selected colour
        /// and position carry over to the next opening.
        /// </summary>
        public void Toggle()
        {
            _isVisible = !_isVisible;
            if (_isVisible)
            {
                _scrollOffset = 0;
                _hoveredRow = -1;
                _helmetScrollOffset = 0;
                _hoveredHelmetRow = -1;
                _hairScrollOffset = 0;
                _hoveredHairRow = -1;
                _filterText = "";
                ApplyFilter();
                ApplyHelmetFilter();
                ApplyHairFilter();
            }
        }

        /// <summary>
        /// Hides the window without resetting any list state; the next Toggle that opens it does
        /// the resetting.
        /// </summary>
        public void Close() => _isVisible = false;

        /// <summary>
        /// Covers only the 340 × 590 panel, not the cartouche that Draw paints 16 px above the top
        /// edge. Update uses it to decide whether the scroll wheel applies.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
        }

        /// <summary>
        /// Sync the current-body marker with the body type selected elsewhere.
        /// </summary>
        public void SetCurrentBodyType(int bodyType)
        {
            // Only moves the Current marker; it does not raise OnBodyTypeSelected.
            _currentBodyType = bodyType;
        }

        /// <summary>
        /// Per-frame input handling, skipped while hidden. The order matters: close button first,
        /// then dragging, tab hover and clicks, then the active tab's list. The previous-input
        /// fields are stored last, so next frame's press tests compare against this frame.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            if (!_isVisible) return;

            int mx = mouseState.X;
            int my = mouseState.Y;

            // Click on close button fires on mouse-down.
            bool pressed = mouseState.LeftButton == ButtonState.Pressed &&
                           _previousMouseState.LeftButton == ButtonState.Released;
            // pressed is true only on the frame the left button goes down, so holding the button
            // counts as one click. The close rectangle is 22 × 20 at (x+314, y+8).
            Rectangle closeRect = GetCloseButtonRect();
            _closeButtonHovered = closeRect.Contains(mx, my);
            if (pressed && _closeButtonHovered)
            {
                Close();
                // Stores input before returning so the next frame does not see the same press
                // again. Returning here also stops this click from starting a drag, since the
                // close button lies inside the title strip.
                _previousMouseState = mouseState;
                _previousKeyState = keyState;
                return;
            }

            // Dragging
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                // A drag starts only on a fresh press inside the top 36 px of the panel. Once
                // started, it follows the mouse even outside the window until the button is
                // released.
                if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released &&
                    mx >= _position.X && mx < _position.X + WindowWidth &&
                    my >= _position.Y && my < _position.Y + TitleBarHeight)
                {
                    _isDragging = true;
                    // The grab offset keeps the point under the cursor fixed. A press at (120, 90)
                    // with the window at (50, 80) stores (70, 10); moving the mouse to (200, 150)
                    // then puts the window at (130, 140).
                    _dragOffset = new Vector2(mx - _position.X, my - _position.Y);
                }
                if (_isDragging)
                    _position = new Vector2(mx - _dragOffset.X, my - _dragOffset.Y);
            }
            else
            {
                // Any frame with the button up ends the drag, so the next drag needs a fresh press
                // in the title strip.
                _isDragging = false;
            }

            // Tab hover detection (below title bar)
            int tabY = (int)_position.Y + TitleBarHeight;
            // Each tab is 85 px wide (340 / 4). The Hair tab's right edge is WindowWidth itself,
            // so any remainder from the division goes to it, matching the last-tab width in
            // DrawTabBar.
            int tabW = WindowWidth / 4;
            // All four hover tests use the band from y+36 to y+66 and differ only in their
            // horizontal span.
            _bodyTabHovered = mx >= (int)_position.X && mx < (int)_position.X + tabW && my >= tabY && my < tabY + TabBarHeight;
            _armorTabHovered = mx >= (int)_position.X + tabW && mx < (int)_position.X + tabW * 2 && my >= tabY && my < tabY + TabBarHeight;
            _helmTabHovered = mx >= (int)_position.X + tabW * 2 && mx < (int)_position.X + tabW * 3 && my >= tabY && my < tabY + TabBarHeight;
            _hairTabHovered = mx >= (int)_position.X + tabW * 3 && mx < (int)_position.X + WindowWidth && my >= tabY && my < tabY + TabBarHeight;

            // Tab clicks
            if (pressed)
            {
                // Tab clicks are handled before the list branches. The tab bar ends at y+66, above
                // both list tops (70 and 102), so the same press cannot also select a row.
                if (_bodyTabHovered)
                {
                    // Choosing Body keeps the filter text. The other three tabs clear it and
                    // rebuild their own filtered list, which also resets that list's scroll and
                    // hover.
                    _activeTab = Tab.Body;
                }
                if (_armorTabHovered)
                {
                    _activeTab = Tab.Armor;
                    _filterText = "";
                    ApplyFilter();
                }
                if (_helmTabHovered)
                {
                    _activeTab = Tab.Helm;
                    _filterText = "";
                    ApplyHelmetFilter();
                }
                if (_hairTabHovered)
                {
                    _activeTab = Tab.Hair;
                    _filterText = "";
                    ApplyHairFilter();
                }
            }

            // The Hair, Helm and Armor branches follow the same steps on their own list, offset
            // and hover field: text input, wheel scroll, row hit-test, then click. Only Armor and
            // Helm add the colour buttons.
            if (_activeTab == Tab.Hair)
            {
                // Filter text input
                HandleTextInput(keyState);

                // Scroll wheel in hair list
                int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                // The wheel moves exactly one row for each frame in which it changed, whatever the
                // size of the change; a positive delta scrolls toward the top. Anywhere over the
                // panel counts, not just over the list.
                if (scrollDelta != 0 && IsMouseOver(mx, my))
                {
                    // With 25 hairs the offset is limited to 0–15; with 10 or fewer it stays at 0.
                    int maxScroll = Math.Max(0, _filteredHairs.Count - VisibleRows);
                    _hairScrollOffset = Math.Clamp(_hairScrollOffset - (scrollDelta > 0 ? 1 : -1), 0, maxScroll);
                }

                // Hair row hover
                _hoveredHairRow = -1;
                int hairListX = (int)_position.X + ListPadX;
                int hairListY = (int)_position.Y + ArmorListStartY;
                int hairListW = WindowWidth - ListPadX * 2;
                if (mx >= hairListX && mx < hairListX + hairListW && my >= hairListY && my < hairListY + ListHeight)
                {
                    // Rows repeat every 44 px, and the 2 px padding strip counts as part of the
                    // row above it. A cursor 100 px below the list top gives row 2, and with
                    // offset 5 the hovered entry is index 7.
                    int rowIdx = (my - hairListY) / (RowHeight + RowPadding);
                    if (rowIdx >= 0 && rowIdx < VisibleRows)
                    {
                        int fullIdx = rowIdx + _hairScrollOffset;
                        // Covers the short last page and empty lists, where some visible rows have
                        // no entry behind them.
                        if (fullIdx >= 0 && fullIdx < _filteredHairs.Count)
                        {
                            _hoveredHairRow = fullIdx;
                            if (pressed)
                            {
                                var hair = _filteredHairs[fullIdx];
                                // The event fires only on the press frame; the window keeps no
                                // record of which hair was chosen.
                                OnHairSelected?.Invoke(hair.ServerHairId);
                            }
                        }
                    }
                }
            }
            else if (_activeTab == Tab.Helm)
            {
                // Filter text input
                HandleTextInput(keyState);

                // Scroll wheel in helmet list
                int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (scrollDelta != 0 && IsMouseOver(mx, my))
                {
                    int maxScroll = Math.Max(0, _filteredHelmets.Count - VisibleRows);
                    // Same one-row-per-change scrolling as the hair list, applied to the helmet
                    // offset.
                    _helmetScrollOffset = Math.Clamp(_helmetScrollOffset - (scrollDelta > 0 ? 1 : -1), 0, maxScroll);
                }

                // Helmet row hover
                _hoveredHelmetRow = -1;
                int helmetListX = (int)_position.X + ListPadX;
                int helmetListY = (int)_position.Y + ArmorListStartY;
                int helmetListW = WindowWidth - ListPadX * 2;
                if (mx >= helmetListX && mx < helmetListX + helmetListW && my >= helmetListY && my < helmetListY + ListHeight)
                {
                    // Same 44 px row step as the hair list; the stored hover index points into
                    // _filteredHelmets.
                    int rowIdx = (my - helmetListY) / (RowHeight + RowPadding);
                    if (rowIdx >= 0 && rowIdx < VisibleRows)
                    {
                        int fullIdx = rowIdx + _helmetScrollOffset;
                        if (fullIdx >= 0 && fullIdx < _filteredHelmets.Count)
                        {
                            _hoveredHelmetRow = fullIdx;
                            if (pressed)
                            {
                                var entry = _filteredHelmets[fullIdx];
                                // Sends the item ID together with the colour chosen in the footer,
                                // so the colour has to be picked before the row is clicked.
                                OnHelmetSelected?.Invoke(entry.ItemId, _selectedColor);
                            }
                        }
                    }
                }

                // Color button hover in footer
                _hoveredColorBtn = -1;
                // The footer row starts 4 px below the list (y+546) and is 24 px tall. Button c
                // spans x+56+30c to x+84+30c. These numbers must match the footer in DrawHelmTab
                // or clicks land on the wrong button.
                int helmetColorRowY = (int)_position.Y + ArmorListStartY + ListHeight + 4;
                int helmetColorBtnSz = 28;
                int helmetColorBtnH = 24;
                int helmetColorStartX = (int)_position.X + ListPadX + FooterHeight;
                // Ten buttons for colour indices 0–9, reusing VisibleRows as the count.
                for (int c = 0; c < VisibleRows; c++)
                {
                    int bx = helmetColorStartX + c * (helmetColorBtnSz + 2);
                    if (mx >= bx && mx < bx + helmetColorBtnSz && my >= helmetColorRowY && my < helmetColorRowY + helmetColorBtnH)
                    {
                        _hoveredColorBtn = c;
                        // Only the stored index changes; no event is raised until the next row
                        // click.
                        if (pressed)
                            _selectedColor = (ushort)c;
                    }
                }
            }
            else if (_activeTab == Tab.Armor)
            {
                // Filter text input
                HandleTextInput(keyState);

                // Scroll wheel in armor list
                int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (scrollDelta != 0 && IsMouseOver(mx, my))
                {
                    int maxScroll = Math.Max(0, _filteredArmors.Count - VisibleRows);
                    // Same scroll rule as the other lists, applied to _scrollOffset against the
                    // filtered armor count.
                    _scrollOffset = Math.Clamp(_scrollOffset - (scrollDelta > 0 ? 1 : -1), 0, maxScroll);
                }

                // Row hover
                _hoveredRow = -1;
                int listX = (int)_position.X + ListPadX;
                int listY = (int)_position.Y + ArmorListStartY;
                int listW = WindowWidth - ListPadX * 2;
                if (mx >= listX && mx < listX + listW && my >= listY && my < listY + ListHeight)
                {
                    // Row index from the 44 px step; the stored hover index points into
                    // _filteredArmors.
                    int rowIdx = (my - listY) / (RowHeight + RowPadding);
                    if (rowIdx >= 0 && rowIdx < VisibleRows)
                    {
                        int fullIdx = rowIdx + _scrollOffset;
                        if (fullIdx >= 0 && fullIdx < _filteredArmors.Count)
                        {
                            _hoveredRow = fullIdx;

                            if (pressed)
                            {
                                var armor = _filteredArmors[fullIdx];
                                // Like the helmet event, it carries the item ID and the shared
                                // colour index.
                                OnArmorSelected?.Invoke(armor.ItemId, _selectedColor);
                            }
                        }
                    }
                }

                // Color button hover in footer
                _hoveredColorBtn = -1;
                // Same footer geometry as the Helm tab. Both tabs write the one _selectedColor, so
                // a colour picked on one tab stays selected on the other.
                int colorRowY = (int)_position.Y + ArmorListStartY + ListHeight + 4;
                int colorBtnSz = 28;
                int colorBtnH = 24;
                int colorStartX = (int)_position.X + ListPadX + FooterHeight;
                for (int c = 0; c < VisibleRows; c++)
                {
                    int bx = colorStartX + c * (colorBtnSz + 2);
                    if (mx >= bx && mx < bx + colorBtnSz && my >= colorRowY && my < colorRowY + colorBtnH)
                    {
                        _hoveredColorBtn = c;
                        if (pressed)
                            _selectedColor = (ushort)c;
                    }
                }
            }
            else
            {
                // Body tab row hover
                _hoveredRow = -1;
                // Body rows start at y+70 with no search bar. Unlike the list tabs, a row here
                // excludes its 2 px padding, so a cursor between two rows hovers nothing.
                int bodyX = (int)_position.X + ListPadX;
                int bodyY = (int)_position.Y + BodyListStartY;
                int bodyW = WindowWidth - ListPadX * 2;
                // Only four rows are tested, so the rest of the 440 px body panel never sets a
                // hover.
                for (int i = 0; i < BodyTypes.Length; i++)
                {
                    int ry = bodyY + i * (RowHeight + RowPadding);
                    if (mx >= bodyX && mx < bodyX + bodyW && my >= ry && my < ry + RowHeight)
                    {
                        _hoveredRow = i;
                        if (pressed)
                        {
                            // Marks the row as Current first, then notifies listeners with the
                            // same code.
                            _currentBodyType = BodyTypes[i].BodyType;
                            OnBodyTypeSelected?.Invoke(BodyTypes[i].BodyType);
                        }
                    }
                }
            }

            // Stored last so that edge detection here and the key tests in HandleTextInput compare
            // against this frame's input next time.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// Update and Draw both use this, so the hover area, hit area and drawn button always
        /// coincide.
        /// </summary>
        private Rectangle GetCloseButtonRect()
        {
            return new Rectangle(
                (int)_position.X + WindowWidth - 26,
                (int)_position.Y + 8,
                22, 20);
        }

        /// <summary>
        /// Edits _filterText from newly pressed keys, at most one change per frame. Backspace takes
        /// priority and returns at once. Otherwise the first fresh letter, then digit-row key,
        /// numpad digit or space is appended. Either edit re-runs the active tab's filter. The key
        /// tests rely on _previousKeyState, which Update stores.
        /// </summary>
        private void HandleTextInput(KeyboardState keyState)
        {
            bool shift = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);

            // Backspace
            if (keyState.IsKeyDown(Keys.Back) && !_previousKeyState.IsKeyDown(Keys.Back) && _filterText.Length > 0)
            {
                // Drops the last character; the Length > 0 test above keeps this from running on
                // empty text.
                _filterText = _filterText[..^1];
                // Routes to the matching filter; any other tab gets the armor filter. Update calls
                // this method only on the three list tabs.
                if (_activeTab == Tab.Hair) ApplyHairFilter(); else if (_activeTab == Tab.Helm) ApplyHelmetFilter(); else ApplyFilter();
                return;
            }

            // Letter keys A-Z (only on new press)
            char? ch = null;
            // The enum values from A to Z are consecutive, so k − Keys.A is the letter offset
            // 0–25. The loop stops at the first fresh press, so several letters pressed together
            // add only one per frame.
            for (Keys k = Keys.A; k <= Keys.Z; k++)
            {
                if (keyState.IsKeyDown(k) && !_previousKeyState.IsKeyDown(k))
                {
                    // Shift picks upper case, so A gives 'A' with shift and 'a' without. Case does
                    // not change which entries match, because every filter compares ignoring case.
                    ch = (char)((shift ? 'A' : 'a') + (k - Keys.A));
                    break;
                }
            }

            // Number keys 0-9 (only on new press)
            if (ch == null)
            {
                // D0–D9 and NumPad0–NumPad9 each run consecutively, so '0' plus the offset gives
                // the digit character.
                for (Keys k = Keys.D0; k <= Keys.D9; k++)
                {
                    if (keyState.IsKeyDown(k) && !_previousKeyState.IsKeyDown(k))
                    {
                        ch = (char)('0' + (k - Keys.D0));
                        break;
                    }
                }
            }

            // Numpad 0-9 (only on new press)
            if (ch == null)
            {
                for (Keys k = Keys.NumPad0; k <= Keys.NumPad9; k++)
                {
                    if (keyState.IsKeyDown(k) && !_previousKeyState.IsKeyDown(k))
                    {
                        ch = (char)('0' + (k - Keys.NumPad0));
                        break;
                    }
                }
            }

            // Space (only on new press)
            if (ch == null && keyState.IsKeyDown(Keys.Space) && !_previousKeyState.IsKeyDown(Keys.Space))
                ch = ' ';

            // Input stops at 20 characters; keys pressed at the limit are ignored and do not
            // replace existing text.
            if (ch != null && _filterText.Length < 20)
            {
                _filterText += ch;
                if (_activeTab == Tab.Hair) ApplyHairFilter(); else if (_activeTab == Tab.Helm) ApplyHelmetFilter(); else ApplyFilter();
            }
        }

        /// <summary>
        /// Paints the panel, title cartouche, close button and tab bar, then the active tab's
        /// contents. Fonts come from Game1.Instance.CinzelFontSystem at sizes 16, 13 and 14. All
        /// hover, scroll and selection state used here is set in Update.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D? pixel, FontSystem fontSystem)
        {
            if (!_isVisible) return;

            var p = _theme.Palette;
            var cinzel = Game1.Instance.CinzelFontSystem;
            var titleFont = cinzel.GetFont(16);
            var btnFont = cinzel.GetFont(13);
            var footerFont = cinzel.GetFont(14);

            int x = (int)_position.X;
            int y = (int)_position.Y;

            // Panel background
            ProceduralUI.DrawPanel(spriteBatch, pixel,
                new Rectangle(x, y, WindowWidth, WindowHeight),
                p, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture, 1.0f);

            // The cartouche starts 16 px above the panel's top edge and is 200 px wide at x+70,
            // centred on the 340 px window: (340 − 200) / 2 = 70.
            int titleCartoucheY = y - 16;
            var titleCartouche = new Rectangle(x + 70, titleCartoucheY, 200, SearchBarHeight);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, titleCartouche, p,
                "APPEARANCE", cinzel);

            // Close button
            Rectangle closeRect = GetCloseButtonRect();
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, p,
                _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            // Centres the measured "X" inside the close rectangle and raises it 1 px.
            var cbSize = cinzel.GetFont(13).MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, cinzel.GetFont(13), "X",
                new Vector2(closeRect.X + (closeRect.Width - cbSize.X) / 2, closeRect.Y + (closeRect.Height - cbSize.Y) / 2 - 1),
                p.InkDark);

            // Tabs
            DrawTabBar(spriteBatch, pixel, footerFont, cinzel, x, y);

            // Exactly one tab body is drawn, chosen by _activeTab; the Body tab draws no search
            // bar.
            if (_activeTab == Tab.Body)
            {
                DrawBodyTab(spriteBatch, pixel, titleFont, btnFont, x, y);
            }
            else if (_activeTab == Tab.Armor)
            {
                DrawArmorTab(spriteBatch, pixel, titleFont, btnFont, footerFont, x, y);
            }
            else if (_activeTab == Tab.Helm)
            {
                DrawHelmTab(spriteBatch, pixel, titleFont, btnFont, footerFont, x, y);
            }
            else if (_activeTab == Tab.Hair)
            {
                DrawHairTab(spriteBatch, pixel, titleFont, btnFont, footerFont, x, y);
            }
        }

        /// <summary>
        /// Draws four buttons across the panel at y+36. The active tab is drawn pressed, with a 2
        /// px gold bar on its bottom edge and a gold label; the others follow the hover flags set
        /// in Update.
        /// </summary>
        private void DrawTabBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase btnFont, FontSystem cinzel, int x, int y)
        {
            int tabY = y + 36;
            int tabW = WindowWidth / 4;
            string[] labels = { "Body", "Armor", "Helm", "Hair" };
            bool[] hovers = { _bodyTabHovered, _armorTabHovered, _helmTabHovered, _hairTabHovered };
            Tab[] tabs = { Tab.Body, Tab.Armor, Tab.Helm, Tab.Hair };

            for (int i = 0; i < 4; i++)
            {
                // The last tab takes WindowWidth − 3·tabW, so the row always spans the full width;
                // at 340 px that is 85, the same as the others.
                int w = i == 3 ? WindowWidth - tabW * 3 : tabW;
                int tx = x + i * tabW;
                var tabRect = new Rectangle(tx, tabY, w, TabBarHeight);
                bool active = _activeTab == tabs[i];

                ProceduralUI.ButtonState state = active
                    ? ProceduralUI.ButtonState.Pressed
                    : (hovers[i] ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
                ProceduralUI.DrawButton(spriteBatch, pixel, tabRect, _theme.Palette, state);

                if (active)
                {
                    spriteBatch.Draw(pixel, new Rectangle(tx, tabY + TabBarHeight - 2, w, 2), _theme.Palette.Gold);
                }

                // Tab label
                var tabFont = cinzel.GetFont(13);
                var sz = tabFont.MeasureString(labels[i]);
                ProceduralUI.DrawTextSmooth(spriteBatch, tabFont, labels[i],
                    new Vector2(tx + (w - sz.X) / 2, tabY + (TabBarHeight - sz.Y) / 2),
                    active ? _theme.Palette.Gold : _theme.Palette.InkDark);
            }

            // Gold underline
            spriteBatch.Draw(pixel, new Rectangle(x, tabY + TabBarHeight - 1, WindowWidth, 1), _theme.Palette.Gold);
        }

        /// <summary>
        /// Draws the filter field between the tab bar and the list at y+68, 28 px tall. When there
        /// is text it ends with an underscore caret; when empty it shows a faded hint. A
        /// right-aligned count shows matches over total.
        /// </summary>
        private void DrawSearchBar(SpriteBatch spriteBatch, Texture2D? pixel, SpriteFontBase font, int x, int y)
        {
            int searchY = y + 36 + TabBarHeight + 2;
            int searchX = x + ListPadX;
            int searchW = WindowWidth - ListPadX * 2;
            int searchH = 28;

            spriteBatch.Draw(pixel, new Rectangle(searchX, searchY, searchW, searchH), _theme.Palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, searchX, searchY, searchW, searchH, _theme.Palette.GoldDeep, 1);

            string displayText = _filterText.Length > 0 ? _filterText + "_" : "Filter by name or mesh ID...";
            Color textColor = _filterText.Length > 0 ? _theme.Palette.InkDark : new Color(_theme.Palette.InkDark, 0.45f);
            font.DrawText(spriteBatch, displayText, new Vector2(searchX + 6, searchY + 5), textColor);

            // Count label — uses the matching filtered/all list for the active tab
            int shown, total;
            // The default case covers Hair. DrawSearchBar is called only from the Armor, Helm and
            // Hair tab draws, so Body never reaches this switch.
            switch (_activeTab)
            {
                case Tab.Armor:
                    shown = _filteredArmors.Count;
                    total = _allArmors.Count;
                    break;
                case Tab.Helm:
                    shown = _filteredHelmets.Count;
                    total = _allHelmets.Count;
                    break;
                default:
                    shown = _filteredHairs.Count;
                    total = _allHairs.Count;
                    break;
            }
            // For example, "12/340" means 12 of 340 loaded entries match the current text.
            string countText = $"{shown}/{total}";
            var countSize = font.MeasureString(countText);
            font.DrawText(spriteBatch, countText,
                new Vector2(searchX + searchW - countSize.X - 6, searchY + 7),
                new Color(_theme.Palette.InkDark, 0.5f));
        }

        /// <summary>
        /// Draws the fixed body list from y+70. The row matching _currentBodyType gets the
        /// strongest background and a gold "Current" tag, a hovered row gets a lighter one, and
        /// other rows alternate two shades.
        /// </summary>
        private void DrawBodyTab(SpriteBatch spriteBatch, Texture2D? pixel, SpriteFontBase nameFont, SpriteFontBase meshFont, int x, int y)
        {
            int listX = x + ListPadX;
            int listY = y + BodyListStartY;
            int listW = WindowWidth - ListPadX * 2;

            spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight), _theme.Palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, listX, listY, listW, ListHeight, _theme.Palette.GoldDeep, 1);

            for (int i = 0; i < BodyTypes.Length; i++)
            {
                var (name, bodyType) = BodyTypes[i];
                int ry = listY + i * (RowHeight + RowPadding);
                bool hovered = i == _hoveredRow;
                // Active takes priority over hover when choosing the background, so the Current
                // row looks the same whether hovered or not.
                bool active = bodyType == _currentBodyType;

                Color rowBg;
                if (active)
                    rowBg = new Color(_theme.Palette.Parchment, 0.8f);
                else if (hovered)
                    rowBg = new Color(_theme.Palette.Parchment, 0.5f);
                else
                    rowBg = i % 2 == 0 ? new Color(_theme.Palette.ParchmentDark, 0.85f) : new Color(_theme.Palette.Parchment, 0.4f);

                spriteBatch.Draw(pixel, new Rectangle(listX, ry, listW, RowHeight), rowBg);
                spriteBatch.Draw(pixel, new Rectangle(listX, ry + RowHeight, listW, RowPadding), new Color(_theme.Palette.GoldDeep, 0.3f));

                int nameX = listX + 12;
                Color nameColor = active ? _theme.Palette.Gold : (hovered ? _theme.Palette.InkDark : _theme.Palette.InkDark);
                nameFont.DrawText(spriteBatch, name, new Vector2(nameX, ry + 3), nameColor);
                meshFont.DrawText(spriteBatch, $"Body: {bodyType}",
                    new Vector2(nameX, ry + 23), new Color(_theme.Palette.InkDark, 0.55f));

                if (active)
                {
                    var checkSz = meshFont.MeasureString("Current");
                    meshFont.DrawText(spriteBatch, "Current",
                        new Vector2(listX + listW - checkSz.X - 8, ry + 14), _theme.Palette.Gold);
                }
            }
        }

        /// <summary>
        /// Draws the search bar, then up to ten rows of _filteredArmors from _scrollOffset, an
        /// empty-state message, a scroll thumb when the list overflows, and the colour footer. Row
        /// geometry must match the armor branch of Update.
        /// </summary>
        private void DrawArmorTab(SpriteBatch spriteBatch, Texture2D? pixel, SpriteFontBase nameFont, SpriteFontBase meshFont, SpriteFontBase btnFont, int x, int y)
        {
            // Search bar sits above the list in the same position across tabs.
            DrawSearchBar(spriteBatch, pixel, meshFont, x, y);

            int listX = x + ListPadX;
            int listY = y + ArmorListStartY;
            int listW = WindowWidth - ListPadX * 2;

            spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight), _theme.Palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, listX, listY, listW, ListHeight, _theme.Palette.GoldDeep, 1);

            // Number of rows on this page: 25 entries at offset 20 draw 5, and an empty list draws
            // none.
            int visibleCount = Math.Min(_filteredArmors.Count - _scrollOffset, VisibleRows);
            for (int i = 0; i < visibleCount; i++)
            {
                int idx = i + _scrollOffset;
                var armor = _filteredArmors[idx];
                int ry = listY + i * (RowHeight + RowPadding);
                // The hover index points into the whole filtered list, so it is compared with idx
                // rather than with the on-screen row i.
                bool hovered = idx == _hoveredRow;

                Color rowBg;
                if (hovered)
                    rowBg = new Color(_theme.Palette.Parchment, 0.5f);
                else
                    rowBg = i % 2 == 0 ? new Color(_theme.Palette.ParchmentDark, 0.85f) : new Color(_theme.Palette.Parchment, 0.4f);

                spriteBatch.Draw(pixel, new Rectangle(listX, ry, listW, RowHeight), rowBg);
                spriteBatch.Draw(pixel, new Rectangle(listX, ry + RowHeight, listW, RowPadding), new Color(_theme.Palette.GoldDeep, 0.3f));

                // Item icon
                int iconX = listX + 4;
                int iconY = ry + 2;
                // The icon is looked up by item ID. A null loader (before Initialize), a missing
                // icon or an icon that is not a Texture2D draws a plain square instead.
                var icon = _iconLoader?.GetIcon((uint)armor.ItemId) as Texture2D;
                if (icon != null)
                {
                    spriteBatch.Draw(icon, new Rectangle(iconX, iconY, IconSize, IconSize), Color.White);
                }
                else
                {
                    spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, IconSize, IconSize), _theme.Palette.ParchmentDark);
                }

                // Text
                int textX = iconX + IconSize + 8;
                string displayName = armor.DisplayName ?? $"Armor {armor.ItemId}";
                nameFont.DrawText(spriteBatch, displayName, new Vector2(textX, ry + 3),
                    hovered ? _theme.Palette.Gold : _theme.Palette.InkDark);
                meshFont.DrawText(spriteBatch, $"Mesh: {armor.MeshId}  |  ID: {armor.ItemId}",
                    new Vector2(textX, ry + 23), new Color(_theme.Palette.InkDark, 0.55f));
            }

            // Empty state
            if (_filteredArmors.Count == 0)
            {
                // Tells an empty config apart from a filter that matches nothing.
                string empty = _allArmors.Count == 0 ? "No armors loaded" : "No matches";
                var emptySz = nameFont.MeasureString(empty);
                nameFont.DrawText(spriteBatch, empty,
                    new Vector2(listX + (listW - emptySz.X) / 2, listY + ListHeight / 2 - emptySz.Y / 2),
                    new Color(_theme.Palette.InkDark, 0.4f));
            }

            // Scroll indicator
            if (_filteredArmors.Count > VisibleRows)
            {
                int scrollX = listX + listW - 5;
                // Thumb length is the visible fraction of the list, at least 20 px: 40 entries
                // give 10/40 × 440 = 110 px. Its position is offset over maximum offset, so offset
                // 15 of 30 puts the thumb (440 − 110) × 0.5 = 165 px below the list top.
                float thumbH = (float)VisibleRows / _filteredArmors.Count;
                int thumbHPx = Math.Max(20, (int)(ListHeight * thumbH));
                float scrollPos = (float)_scrollOffset / Math.Max(1, _filteredArmors.Count - VisibleRows);
                int thumbY = listY + (int)((ListHeight - thumbHPx) * scrollPos);
                spriteBatch.Draw(pixel, new Rectangle(scrollX, listY, 5, ListHeight), _theme.Palette.ParchmentDark);
                spriteBatch.Draw(pixel, new Rectangle(scrollX, thumbY, 5, thumbHPx), _theme.Palette.Gold);
            }

            // Color row in footer area
            int colorRowY = y + ArmorListStartY + ListHeight + 4;
            int colorBtnSz = 28;
            int colorBtnH = 24;
            int colorStartX = x + ListPadX + FooterHeight;

            btnFont.DrawText(spriteBatch, "Color:", new Vector2(x + 8, colorRowY + 4), _theme.Palette.InkDark);
            for (int c = 0; c < VisibleRows; c++)
            {
                int bx = colorStartX + c * (colorBtnSz + 2);
                // A selected button draws pressed with a gold label, and selection takes priority
                // over hover.
                bool selected = _selectedColor == c;
                bool hovered = _hoveredColorBtn == c;

                var state = selected ? ProceduralUI.ButtonState.Pressed : (hovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
                ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(bx, colorRowY, colorBtnSz, colorBtnH), _theme.Palette, state);

                string label = c.ToString();
                var labelSz = btnFont.MeasureString(label);
                btnFont.DrawText(spriteBatch, label,
                    new Vector2(bx + (colorBtnSz - labelSz.X) / 2, colorRowY + (colorBtnH - labelSz.Y) / 2),
                    selected ? _theme.Palette.Gold : _theme.Palette.InkDark);
            }
        }

        /// <summary>
        /// Same layout as DrawArmorTab over the helmet list, its own offset and hover index, with
        /// "Helm {ItemId}" as the fallback name and its own empty-state text.
        /// </summary>
        private void DrawHelmTab(SpriteBatch spriteBatch, Texture2D? pixel, SpriteFontBase nameFont, SpriteFontBase meshFont, SpriteFontBase btnFont, int x, int y)
        {
            // Search bar sits above the list in the same position across tabs.
            DrawSearchBar(spriteBatch, pixel, meshFont, x, y);

            int listX = x + ListPadX;
            int listY = y + ArmorListStartY;
            int listW = WindowWidth - ListPadX * 2;

            spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight), _theme.Palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, listX, listY, listW, ListHeight, _theme.Palette.GoldDeep, 1);

            int visibleCount = Math.Min(_filteredHelmets.Count - _helmetScrollOffset, VisibleRows);
            for (int i = 0; i < visibleCount; i++)
            {
                int idx = i + _helmetScrollOffset;
                var helmet = _filteredHelmets[idx];
                int ry = listY + i * (RowHeight + RowPadding);
                bool hovered = idx == _hoveredHelmetRow;

                Color rowBg;
                if (hovered)
                    rowBg = new Color(_theme.Palette.Parchment, 0.5f);
                else
                    rowBg = i % 2 == 0 ? new Color(_theme.Palette.ParchmentDark, 0.85f) : new Color(_theme.Palette.Parchment, 0.4f);

                spriteBatch.Draw(pixel, new Rectangle(listX, ry, listW, RowHeight), rowBg);
                spriteBatch.Draw(pixel, new Rectangle(listX, ry + RowHeight, listW, RowPadding), new Color(_theme.Palette.GoldDeep, 0.3f));

                // Item icon
                int iconX = listX + 4;
                int iconY = ry + 2;
                var icon = _iconLoader?.GetIcon((uint)helmet.ItemId) as Texture2D;
                if (icon != null)
                {
                    spriteBatch.Draw(icon, new Rectangle(iconX, iconY, IconSize, IconSize), Color.White);
                }
                else
                {
                    spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, IconSize, IconSize), _theme.Palette.ParchmentDark);
                }

                // Text
                int textX = iconX + IconSize + 8;
                string displayName = helmet.DisplayName ?? $"Helm {helmet.ItemId}";
                nameFont.DrawText(spriteBatch, displayName, new Vector2(textX, ry + 3),
                    hovered ? _theme.Palette.Gold : _theme.Palette.InkDark);
                meshFont.DrawText(spriteBatch, $"Mesh: {helmet.MeshId}  |  ID: {helmet.ItemId}",
                    new Vector2(textX, ry + 23), new Color(_theme.Palette.InkDark, 0.55f));
            }

            // Empty state
            if (_filteredHelmets.Count == 0)
            {
                string empty = _allHelmets.Count == 0 ? "No helmets loaded" : "No matches";
                var emptySz = nameFont.MeasureString(empty);
                nameFont.DrawText(spriteBatch, empty,
                    new Vector2(listX + (listW - emptySz.X) / 2, listY + ListHeight / 2 - emptySz.Y / 2),
                    new Color(_theme.Palette.InkDark, 0.4f));
            }

            // Scroll indicator
            if (_filteredHelmets.Count > VisibleRows)
            {
                int scrollX = listX + listW - 5;
                // Same thumb arithmetic as the armor list, driven by the helmet count and offset.
                float thumbH = (float)VisibleRows / _filteredHelmets.Count;
                int thumbHPx = Math.Max(20, (int)(ListHeight * thumbH));
                float scrollPos = (float)_helmetScrollOffset / Math.Max(1, _filteredHelmets.Count - VisibleRows);
                int thumbY = listY + (int)((ListHeight - thumbHPx) * scrollPos);
                spriteBatch.Draw(pixel, new Rectangle(scrollX, listY, 5, ListHeight), _theme.Palette.ParchmentDark);
                spriteBatch.Draw(pixel, new Rectangle(scrollX, thumbY, 5, thumbHPx), _theme.Palette.Gold);
            }

            // Color row in footer area
            int colorRowY = y + ArmorListStartY + ListHeight + 4;
            int colorBtnSz = 28;
            int colorBtnH = 24;
            int colorStartX = x + ListPadX + FooterHeight;

            btnFont.DrawText(spriteBatch, "Color:", new Vector2(x + 8, colorRowY + 4), _theme.Palette.InkDark);
            for (int c = 0; c < VisibleRows; c++)
            {
                int bx = colorStartX + c * (colorBtnSz + 2);
                bool selected = _selectedColor == c;
                bool hovered = _hoveredColorBtn == c;

                var state = selected ? ProceduralUI.ButtonState.Pressed : (hovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
                ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(bx, colorRowY, colorBtnSz, colorBtnH), _theme.Palette, state);

                string label = c.ToString();
                var labelSz = btnFont.MeasureString(label);
                btnFont.DrawText(spriteBatch, label,
                    new Vector2(bx + (colorBtnSz - labelSz.X) / 2, colorRowY + (colorBtnH - labelSz.Y) / 2),
                    selected ? _theme.Palette.Gold : _theme.Palette.InkDark);
            }
        }

        /// <summary>
        /// Same list layout as the other searchable tabs, but with a colour swatch instead of an
        /// icon and no colour footer, since hair selection sends only the hair code.
        /// </summary>
        private void DrawHairTab(SpriteBatch spriteBatch, Texture2D? pixel, SpriteFontBase nameFont, SpriteFontBase meshFont, SpriteFontBase btnFont, int x, int y)
        {
            // Search bar sits above the list in the same position across tabs.
            DrawSearchBar(spriteBatch, pixel, meshFont, x, y);

            int listX = x + ListPadX;
            int listY = y + ArmorListStartY;
            int listW = WindowWidth - ListPadX * 2;

            spriteBatch.Draw(pixel, new Rectangle(listX, listY, listW, ListHeight), _theme.Palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, listX, listY, listW, ListHeight, _theme.Palette.GoldDeep, 1);

            int visibleCount = Math.Min(_filteredHairs.Count - _hairScrollOffset, VisibleRows);
            for (int i = 0; i < visibleCount; i++)
            {
                int idx = i + _hairScrollOffset;
                var hair = _filteredHairs[idx];
                int ry = listY + i * (RowHeight + RowPadding);
                bool hovered = idx == _hoveredHairRow;

                Color rowBg;
                if (hovered)
                    rowBg = new Color(_theme.Palette.Parchment, 0.5f);
                else
                    rowBg = i % 2 == 0 ? new Color(_theme.Palette.ParchmentDark, 0.85f) : new Color(_theme.Palette.Parchment, 0.4f);

                spriteBatch.Draw(pixel, new Rectangle(listX, ry, listW, RowHeight), rowBg);
                spriteBatch.Draw(pixel, new Rectangle(listX, ry + RowHeight, listW, RowPadding), new Color(_theme.Palette.GoldDeep, 0.3f));

                // Color indicator (a colored square based on color index)
                int colorX = listX + 6;
                int colorY = ry + 7;
                // The swatch colour comes from the hair's colour digit. Digits 3–9 have their own
                // RGB values, and every other value, including 0–2, falls back to the dark
                // default.
                Color hairColor = hair.Color switch
                {
                    3 => new Color(220, 140, 40),
                    4 => new Color(120, 180, 230),
                    5 => new Color(200, 50, 50),
                    6 => new Color(50, 80, 200),
                    7 => new Color(220, 200, 50),
                    8 => new Color(150, 60, 180),
                    9 => new Color(220, 220, 220),
                    _ => new Color(40, 40, 40), // dark as default
                };
                spriteBatch.Draw(pixel, new Rectangle(colorX, colorY, 28, 28), hairColor);
                DrawBorder(spriteBatch, pixel, colorX, colorY, 28, 28, _theme.Palette.GoldDeep, 1);

                // Text
                int textX = colorX + 36;
                nameFont.DrawText(spriteBatch, hair.DisplayName, new Vector2(textX, ry + 3),
                    hovered ? _theme.Palette.Gold : _theme.Palette.InkDark);
                // Second line repeats the parsed fields, so a code of 305 reads "ID: 305 | Style:
                // 5 Color: 3".
                meshFont.DrawText(spriteBatch, $"ID: {hair.ServerHairId}  |  Style: {hair.Style}  Color: {hair.Color}",
                    new Vector2(textX, ry + 23), new Color(_theme.Palette.InkDark, 0.55f));
            }

            // Empty state
            if (_filteredHairs.Count == 0)
            {
                string empty = _allHairs.Count == 0 ? "No hairs loaded" : "No matches";
                var emptySz = nameFont.MeasureString(empty);
                nameFont.DrawText(spriteBatch, empty,
                    new Vector2(listX + (listW - emptySz.X) / 2, listY + ListHeight / 2 - emptySz.Y / 2),
                    new Color(_theme.Palette.InkDark, 0.4f));
            }

            // Scroll indicator
            if (_filteredHairs.Count > VisibleRows)
            {
                int scrollX = listX + listW - 5;
                float thumbH = (float)VisibleRows / _filteredHairs.Count;
                int thumbHPx = Math.Max(20, (int)(ListHeight * thumbH));
                float scrollPos = (float)_hairScrollOffset / Math.Max(1, _filteredHairs.Count - VisibleRows);
                int thumbY = listY + (int)((ListHeight - thumbHPx) * scrollPos);
                spriteBatch.Draw(pixel, new Rectangle(scrollX, listY, 5, ListHeight), _theme.Palette.ParchmentDark);
                spriteBatch.Draw(pixel, new Rectangle(scrollX, thumbY, 5, thumbHPx), _theme.Palette.Gold);
            }
        }

        /// <summary>
        /// Draws four strips along the inside edges of the w × h rectangle, so the border never
        /// extends outside the area it outlines.
        /// </summary>
        private static void DrawBorder(SpriteBatch spriteBatch, Texture2D? pixel, int x, int y, int w, int h, Color color, int thickness)
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, w, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y + h - thickness, w, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, h), color);
            spriteBatch.Draw(pixel, new Rectangle(x + w - thickness, y, thickness, h), color);
        }

        /// <summary>
        /// The order matches the label, hover and tab arrays in DrawTabBar, and the left-to-right
        /// hover spans in Update.
        /// </summary>
        private enum Tab { Body, Armor, Helm, Hair }

        /// <summary>
        /// One row of the armor or helmet list: the item ID sent with selection events, the first
        /// part's mesh ID used for sorting and dedupe, and an optional display name.
        /// </summary>
        private class ArmorEntry
        {
            public int ItemId;
            public int MeshId;
            public string? DisplayName;
        }

        /// <summary>
        /// One hair row. Color and Style are the hundreds digit and the last two digits of
        /// ServerHairId.
        /// </summary>
        private class HairEntry
        {
            public ushort ServerHairId;
            public int Color;
            public int Style;
            /// <summary>
            /// Defaults to empty so ApplyHairFilter can call Contains on it without a null check.
            /// </summary>
            public string DisplayName = "";
            public string MeshPath = "";
        }
    #region Uiadapterization Codemod

        /// <summary>UI-surface contract — visibility flag for the manager.</summary>
        bool IUiSurface.UiVisible => IsVisible;

        /// <summary>Title bar + border bounds for hit-testing and drag.</summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);

        /// <summary>Constrain dragging to the title bar strip.</summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);

        /// <summary>Move the window by a delta. Window has no clamp today.</summary>
        void IUiSurface.UiMove(Point delta) => _position += delta.ToVector2();
    #endregion
    }
}
