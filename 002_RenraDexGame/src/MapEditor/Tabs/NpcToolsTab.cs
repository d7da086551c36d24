/*
 * Drives an editor tab that lists the NPCs and SobNpcs on the current map, lets the user pick one
 * and change it, and browses the NPC mesh folders found on disk. Each frame, Update lays out the
 * hit rectangles and handles clicks and typing, and Draw then paints using those same rectangles,
 * so Update must run before Draw for the layout to be current. Map clicks and right-clicks arrive
 * through OnMapClick and OnMapRightClick, which find the nearest NPC and act according to the
 * active tool. Every edit goes to the server as a MsgNpcInfo packet through the NetworkManager.
 * The local list is rebuilt from WorldState once a second, plus any time RefreshData is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Maps;

namespace RenraDex.Game.MapEditor.Tabs;

public class NpcToolsTab : IEditorTab, IDisposable
{
    // UI Colors
    private static readonly Color ButtonBg = new Color(45, 45, 65, 255);
    private static readonly Color ButtonHoverBg = new Color(60, 70, 95, 255);
    private static readonly Color ButtonActiveBg = new Color(70, 100, 140, 255);
    private static readonly Color TextColor = new Color(220, 220, 230, 255);
    private static readonly Color TextDimColor = new Color(150, 150, 160, 255);
    private static readonly Color AccentColor = new Color(70, 130, 180, 255);
    private static readonly Color SelectedColor = new Color(80, 120, 170, 200);
    private static readonly Color ListBg = new Color(30, 30, 45, 255);
    private static readonly Color ListHoverBg = new Color(50, 50, 70, 255);
    private static readonly Color GoldColor = new Color(255, 215, 0, 255);
    private static readonly Color WarningColor = new Color(255, 160, 60, 255);
    private static readonly Color GreenColor = new Color(100, 200, 100, 255);
    private static readonly Color FilterBg = new Color(25, 25, 40, 255);
    private static readonly Color FilterBorder = new Color(70, 70, 100, 255);

    public string TabName => "NPC Tools";

    // Action callbacks
    private readonly Action _startScreenshotMode;
    private readonly Action _startMonsterScreenshotMode;

    // Texture for drawing
    private Texture2D _pixel;

    // State
    private readonly WorldState _worldState;
    private readonly NetworkManager _networkManager;

    // Input state
    private MouseState _previousMouseState;
    /// <summary>
    /// UID of the NPC the tools act on, or null when none is picked. It may point to an NPC that
    /// has since left the map, so the per-frame code looks it up again in the list cache before
    /// using it.
    /// </summary>
    private uint? _selectedNpcUID;
    private bool _selectedIsSobNpc;
    /// <summary>
    /// Set when the Move tool picks an NPC. The next Move click on the map then sends that NPC to
    /// the clicked tile. A right-click, a list selection or a Select-tool pick clears it.
    /// </summary>
    private bool _waitingForMoveTarget;
    /// <summary>
    /// Index into _npcListCache of the row under the mouse, or -1 when the mouse is not over a
    /// filled row. It is recomputed every frame in UpdateNpcList.
    /// </summary>
    private int _hoveredListIndex = -1;
    private int _scrollOffset;
    private string _statusMessage = "";
    /// <summary>
    /// Seconds left before _statusMessage is cleared. Each action sets it to 2, 3 or 10, and Update
    /// counts it down by the frame time.
    /// </summary>
    private double _statusMessageTimer;
    private ToolType _currentTool;

    // List selection items
    private readonly List<NpcListEntry> _npcListCache = new();
    /// <summary>
    /// Seconds since the last RebuildNpcList call from Update. Once it reaches ListRefreshInterval
    /// it resets to zero and the list is rebuilt.
    /// </summary>
    private double _listRefreshTimer;
    private const double ListRefreshInterval = 1.0;

    // Mesh Browser state
    private bool _meshBrowserMode = false;
    private List<MeshEntry> _allMeshEntries = new();
    private List<MeshEntry> _filteredMeshEntries = new();
    private int _browserScrollOffset;
    private int _browserHoveredIndex = -1;
    /// <summary>
    /// Mesh ID picked in the browser, with -1 meaning none. The browser highlights by ID rather
    /// than by row, so the pick survives filter changes that move rows around.
    /// </summary>
    private int _selectedBrowserMeshId = -1;
    private string _meshFilterText = "";
    private bool _filterInputFocused;
    /// <summary>Whether the mesh filter has focus and takes the typed keys.</summary>
    public bool FilterInputFocused => _filterInputFocused;
    /// <summary>
    /// Keyboard state from the previous frame. The filter input compares against it so that each
    /// key press adds one character instead of repeating on every frame the key is held.
    /// </summary>
    private KeyboardState _previousKeyState;

    // Mode toggle button
    private Rectangle _toggleModeButtonRect;
    private bool _toggleModeButtonHovered;

    // Mesh filter input
    private Rectangle _filterRect;

    // Mesh browser list
    private Rectangle _browserListRect;
    private const int BrowserMaxVisibleItems = 16;

    // Mesh browser action buttons
    private Rectangle _setMeshBtnRect;
    private Rectangle _addNpcBtnRect;
    private Rectangle _addSobNpcBtnRect;
    private bool _setMeshBtnHovered;
    private bool _addNpcBtnHovered;
    private bool _addSobNpcBtnHovered;

    // Screenshot button
    private Rectangle _screenshotButtonRect;
    private bool _screenshotButtonHovered;

    // Monster screenshot button
    private Rectangle _monsterScreenshotButtonRect;
    private bool _monsterScreenshotButtonHovered;
    
    // Scale buttons
    private Rectangle _scaleMinusBtnRect;
    private Rectangle _scalePlusBtnRect;
    private bool _scaleMinusHovered;
    private bool _scalePlusHovered;

    // Mesh name resolver (mesh ID -> creature name)
    private readonly Func<int, string>? _meshNameResolver;

    // Mesh prev/next buttons (in detail panel)
    private Rectangle _meshPrevBtnRect;
    private Rectangle _meshNextBtnRect;
    private bool _meshPrevHovered;
    private bool _meshNextHovered;
    /// <summary>
    /// Sorted mesh IDs from both scanned folders. The detail panel's &lt; and &gt; buttons step
    /// through this list, and the mesh line uses it to tell whether an NPC's mesh has a sprite
    /// folder.
    /// </summary>
    private List<int> _availableMeshes = new();

    // List constants
    private Rectangle _listRect;
    /// <summary>
    /// Row height in pixels, shared by the NPC list and the mesh browser. Mouse-to-row maths, row
    /// drawing and list heights all divide or multiply by it.
    /// </summary>
    private const int ListItemHeight = 18;
    private const int MaxVisibleItems = 12;

    /// <summary>
    /// One scanned mesh folder. IsModern is true only when the ID came from the modern characters
    /// folder and not from the simulated folder.
    /// </summary>
    private struct MeshEntry
    {
        public int MeshId;
        public bool IsModern;
    }

    /// <summary>
    /// Snapshot of one map entity, copied from WorldState so the list can be sorted and drawn
    /// without touching live objects. It is a struct, so a change has to be written back into the
    /// list, as UpdateCacheEntry does.
    /// </summary>
    private struct NpcListEntry
    {
        public uint UID;
        public string Name;
        public ushort X;
        public ushort Y;
        public ushort Mesh;
        public ushort Scale;
        public int Direction;
        public bool IsSobNpc;
    }

    /// <summary>
    /// The two screenshot callbacks run when their buttons are clicked. The mesh name resolver is
    /// optional. Without it, names show as empty and the filter matches by mesh ID only.
    /// </summary>
    public NpcToolsTab(Action startScreenshotMode, Action startMonsterScreenshotMode,
        WorldState worldState, NetworkManager networkManager,
        Func<int, string>? meshNameResolver = null)
    {
        _startScreenshotMode = startScreenshotMode;
        _startMonsterScreenshotMode = startMonsterScreenshotMode;
        _worldState = worldState;
        _networkManager = networkManager;
        _meshNameResolver = meshNameResolver;
    }

    /// <summary>
    /// Must run before the world overlay can draw, because DrawWorldOverlay returns early while
    /// _pixel is still null. Mesh IDs come from subfolder names whose text parses as an integer;
    /// any other folder is skipped. After the scan, the entries are sorted, the cycling list is
    /// built, and the filter is applied once so the browser starts filled.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice)
    {
        _pixel = new Texture2D(graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });

        // Scan available meshes for mesh browser (simulated + modern)
        var seenMeshes = new HashSet<int>();

        // Each folder scan has its own try block, so an error in one still keeps the entries the
        // other one found. The error is only logged.
        try
        {
            var simulatedDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "models", "simulated", "npcs");
            if (ContentFile.DirectoryExists(simulatedDir))
            {
                foreach (var dir in ContentFile.GetDirectories(simulatedDir, "*"))
                {
                    var dirName = Path.GetFileName(dir);
                    if (int.TryParse(dirName, out int meshId))
                    {
                        seenMeshes.Add(meshId);
                        _allMeshEntries.Add(new MeshEntry { MeshId = meshId, IsModern = false });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[NpcToolsTab] Error scanning simulated meshes: {ex.Message}");
        }

        // The simulated folder is scanned first. When an ID exists in both folders, the first
        // entry wins, so it stays marked as simulated.
        try
        {
            var modernDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "models", "modern", "characters", "npcs");
            if (ContentFile.DirectoryExists(modernDir))
            {
                foreach (var dir in ContentFile.GetDirectories(modernDir, "*"))
                {
                    var dirName = Path.GetFileName(dir);
                    if (int.TryParse(dirName, out int meshId))
                    {
                        if (!seenMeshes.Contains(meshId))
                        {
                            seenMeshes.Add(meshId);
                            _allMeshEntries.Add(new MeshEntry { MeshId = meshId, IsModern = true });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[NpcToolsTab] Error scanning modern meshes: {ex.Message}");
        }

        // Sorting by ID gives the browser and the prev/next cycle an ascending order no matter
        // what order the directory listing returned.
        _allMeshEntries.Sort((a, b) => a.MeshId.CompareTo(b.MeshId));
        _availableMeshes = _allMeshEntries.Select(e => e.MeshId).ToList();
        ApplyMeshFilter();

        LogFile.Write($"[NpcToolsTab] Found {_allMeshEntries.Count} meshes ({_allMeshEntries.Count(e => !e.IsModern)} sim, {_allMeshEntries.Count(e => e.IsModern)} modern)");
    }

    /// <summary>
    /// Rebuilds _filteredMeshEntries from the full list. An empty filter copies every entry.
    /// Otherwise an entry matches if its ID text contains the filter, or its resolved name contains
    /// it ignoring case. For example, filter "12" matches meshes 120 and 512.
    /// </summary>
    private void ApplyMeshFilter()
    {
        if (string.IsNullOrEmpty(_meshFilterText))
        {
            _filteredMeshEntries = new List<MeshEntry>(_allMeshEntries);
        }
        else
        {
            _filteredMeshEntries = _allMeshEntries.Where(e =>
            {
                // Match by mesh ID
                if (e.MeshId.ToString().Contains(_meshFilterText))
                    return true;
                // Match by creature name (if resolver available)
                var name = _meshNameResolver?.Invoke(e.MeshId);
                if (name != null && name.Contains(_meshFilterText, StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }).ToList();
        }
        // The old scroll position could be past the end of a shorter result, so scrolling goes
        // back to the top after each filter change.
        _browserScrollOffset = 0;
    }

    public void RefreshData()
    {
        RefreshNpcList();
    }

    /// <summary>
    /// Clears and refills the cache from WorldState's Npcs and SobNpcs. Any position or direction
    /// that UpdateCacheEntry patched in locally is replaced by whatever WorldState now holds. An
    /// entity with no name gets a placeholder: "NPC:" plus the UID for NPCs, "Obj:" plus the UID
    /// for SobNpcs.
    /// </summary>
    private void RefreshNpcList()
    {
        _npcListCache.Clear();

        // Add NPCs
        foreach (var npc in _worldState.Npcs)
        {
            _npcListCache.Add(new NpcListEntry
            {
                UID = npc.UID,
                Name = !string.IsNullOrEmpty(npc.Name) ? npc.Name : $"NPC:{npc.UID}",
                X = npc.X,
                Y = npc.Y,
                Mesh = npc.Mesh,
                Scale = npc.Scale,
                Direction = (int)npc.Direction,
                IsSobNpc = false,
            });
        }

        // Add SobNpcs
        foreach (var sob in _worldState.SobNpcs)
        {
            _npcListCache.Add(new NpcListEntry
            {
                UID = sob.UID,
                Name = !string.IsNullOrEmpty(sob.Name) ? sob.Name : $"Obj:{sob.UID}",
                X = sob.X,
                Y = sob.Y,
                Mesh = sob.Mesh,
                Scale = sob.Scale,
                Direction = (int)sob.Direction,
                IsSobNpc = true,
            });
        }

        // Sorting by UID keeps rows in the same place from one rebuild to the next. It also means
        // FindNpcAtTile breaks distance ties in favour of the lower UID.
        _npcListCache.Sort((a, b) => a.UID.CompareTo(b.UID));

        // The list may have shrunk, so the scroll offset is pulled back into range. For example,
        // with 15 entries and 12 visible rows, the largest offset is 3.
        int maxScroll = Math.Max(0, _npcListCache.Count - MaxVisibleItems);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, maxScroll);
    }

    /// <summary>
    /// Runs once per frame. It works out which clicks and wheel movement are new, advances the
    /// refresh and status timers, handles the mode toggle, and then hands off to the mesh browser
    /// or the NPC list. The mouse and keyboard states are saved last so the next frame can compare
    /// against them.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition,
        Rectangle contentRect)
    {
        _currentTool = tool;
        var mousePos = new Point(mouseState.X, mouseState.Y);
        // True only on the frame the left button goes from released to pressed, so holding the
        // button down fires one action, not one per frame.
        bool leftClicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
        // Wheel movement since the last frame. It is positive when scrolled up, and the list code
        // divides it by 120 to count whole steps.
        int scrollDelta = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
        _listRefreshTimer += gameTime.ElapsedGameTime.TotalSeconds;
        if (_listRefreshTimer >= ListRefreshInterval)
        {
            _listRefreshTimer = 0;
            RefreshNpcList();
        }
        if (_statusMessageTimer > 0)
        {
            _statusMessageTimer -= gameTime.ElapsedGameTime.TotalSeconds;
            if (_statusMessageTimer <= 0) _statusMessage = "";
        }

        int w = contentRect.Width - 20;
        int buttonHeight = 22;

        // Mode toggle button (always visible)
        _toggleModeButtonRect = new Rectangle(contentRect.X + 10, contentRect.Y, w, buttonHeight);
        // The toggle button sits at the top of the content area in both modes.
        _toggleModeButtonHovered = _toggleModeButtonRect.Contains(mousePos);
        if (leftClicked && _toggleModeButtonHovered)
        {
            _meshBrowserMode = !_meshBrowserMode;
            // Leaving or entering the browser drops filter focus, so typing stops going into the
            // filter box while it is not on screen.
            _filterInputFocused = false;
        }

        if (_meshBrowserMode)
        {
            UpdateMeshBrowser(gameTime, mouseState, keyState, mousePos, leftClicked, scrollDelta, contentRect, w, buttonHeight);
        }
        else
        {
            UpdateNpcList(gameTime, mouseState, keyState, mousePos, leftClicked, scrollDelta, contentRect, w, buttonHeight);
        }

        _previousMouseState = mouseState;
        _previousKeyState = keyState;
    }

    /// <summary>
    /// Lays out the filter box, the 16-row mesh list and three action buttons from top to bottom.
    /// It handles typing, scrolling, hovering and clicks for each. The rectangles stored here are
    /// the ones DrawMeshBrowser paints.
    /// </summary>
    private void UpdateMeshBrowser(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        Point mousePos, bool leftClicked, int scrollDelta, Rectangle contentRect, int w, int buttonHeight)
    {
        int y = contentRect.Y + buttonHeight + 4;

        // Filter text input
        _filterRect = new Rectangle(contentRect.X + 10, y, w, 20);
        // Any new left click sets focus according to whether it landed inside the filter box, so
        // clicking anywhere else takes focus away.
        if (leftClicked)
            _filterInputFocused = _filterRect.Contains(mousePos);

        // Type into filter
        if (_filterInputFocused)
        {
            bool changed = false;
            // Digits from the top row and the number pad are added as '0' to '9' by their offset
            // from D0 or NumPad0. Each key counts only on the frame it goes down.
            for (var key = Keys.D0; key <= Keys.D9; key++)
            {
                if (keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key))
                {
                    _meshFilterText += (char)('0' + (key - Keys.D0));
                    changed = true;
                }
            }
            for (var key = Keys.NumPad0; key <= Keys.NumPad9; key++)
            {
                if (keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key))
                {
                    _meshFilterText += (char)('0' + (key - Keys.NumPad0));
                    changed = true;
                }
            }

            // Letters are always added in lower case. The name match ignores case, and mesh IDs
            // are digits only, so case makes no difference to the result.
            for (var key = Keys.A; key <= Keys.Z; key++)
            {
                if (keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key))
                {
                    _meshFilterText += (char)('a' + (key - Keys.A));
                    changed = true;
                }
            }

            // Backspace removes one character. The length check stops Substring from failing on an
            // empty filter.
            if (keyState.IsKeyDown(Keys.Back) && !_previousKeyState.IsKeyDown(Keys.Back) && _meshFilterText.Length > 0)
            {
                _meshFilterText = _meshFilterText.Substring(0, _meshFilterText.Length - 1);
                changed = true;
            }

            // Escape both clears the filter and drops focus, so the next frame shows the full list
            // and the placeholder text again.
            if (keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
            {
                _filterInputFocused = false;
                _meshFilterText = "";
                changed = true;
            }

            if (changed)
                ApplyMeshFilter();
        }

        y += 24;

        // Browser list
        int browserH = BrowserMaxVisibleItems * ListItemHeight;
        _browserListRect = new Rectangle(contentRect.X + 5, y, contentRect.Width - 10, browserH);

        if (_browserListRect.Contains(mousePos) && scrollDelta != 0)
        {
            // One wheel step of 120 moves one row; scrolling up lowers the offset. A smaller delta
            // divides to 0 and moves nothing. The clamp then keeps the offset between 0 and Count
            // minus 16.
            _browserScrollOffset -= scrollDelta / 120;
            int max = Math.Max(0, _filteredMeshEntries.Count - BrowserMaxVisibleItems);
            _browserScrollOffset = Math.Clamp(_browserScrollOffset, 0, max);
        }

        _browserHoveredIndex = -1;
        if (_browserListRect.Contains(mousePos))
        {
            // Converts mouse Y into an entry index. For example, 40 pixels below the top with
            // offset 5 gives 40/18 = 2, and 2 + 5 = 7. The bounds check drops the empty rows below
            // a short list.
            int idx = (mousePos.Y - _browserListRect.Y) / ListItemHeight + _browserScrollOffset;
            if (idx >= 0 && idx < _filteredMeshEntries.Count)
                _browserHoveredIndex = idx;
        }

        if (leftClicked && _browserHoveredIndex >= 0)
        {
            // Picking a mesh also takes focus away from the filter, so later key presses no longer
            // change it.
            _selectedBrowserMeshId = _filteredMeshEntries[_browserHoveredIndex].MeshId;
            _filterInputFocused = false;
        }

        y += browserH + 6;

        // Action buttons
        int btnW = w;
        bool hasMesh = _selectedBrowserMeshId >= 0;
        // This only checks that a UID is held, not that the NPC is still on the map.
        bool hasNpc = _selectedNpcUID.HasValue;

        _setMeshBtnRect = new Rectangle(contentRect.X + 10, y, btnW, buttonHeight);
        _setMeshBtnHovered = _setMeshBtnRect.Contains(mousePos);
        // Set Mesh needs both a picked mesh and a selected NPC. It uses edit action 4 with the
        // mesh ID in the X slot and 0 in the Y slot, as the detail panel's < and > buttons also
        // do.
        if (leftClicked && _setMeshBtnHovered && hasMesh && hasNpc)
        {
            ushort meshId = (ushort)_selectedBrowserMeshId;
            SendNpcEditPacket(_selectedNpcUID!.Value, meshId, 0, 4);
            var name = _meshNameResolver?.Invoke((int)meshId) ?? "";
            _statusMessage = $"Set mesh {meshId}" + (name != "" ? $" ({name})" : "") + $" on NPC {_selectedNpcUID!.Value}";
            _statusMessageTimer = 3;
        }

        y += buttonHeight + 4;

        _addNpcBtnRect = new Rectangle(contentRect.X + 10, y, btnW, buttonHeight);
        _addNpcBtnHovered = _addNpcBtnRect.Contains(mousePos);
        // The add buttons need only a picked mesh. The packet carries no map position.
        if (leftClicked && _addNpcBtnHovered && hasMesh)
        {
            SendAddNpcPacket((ushort)_selectedBrowserMeshId, false);
            _statusMessage = $"Adding NPC mesh {_selectedBrowserMeshId} at player pos...";
            _statusMessageTimer = 3;
        }

        y += buttonHeight + 4;

        _addSobNpcBtnRect = new Rectangle(contentRect.X + 10, y, btnW, buttonHeight);
        _addSobNpcBtnHovered = _addSobNpcBtnRect.Contains(mousePos);
        if (leftClicked && _addSobNpcBtnHovered && hasMesh)
        {
            // Add as SobNpc (action=5 with isSob flag)
            SendAddNpcPacket((ushort)_selectedBrowserMeshId, true);
            _statusMessage = $"Adding SobNPC mesh {_selectedBrowserMeshId} at player pos...";
            _statusMessageTimer = 3;
        }
    }

    /// <summary>
    /// The list's top edge moves down depending on how many detail rows are showing, so the hit
    /// rectangles change with the selection. This method also places the two screenshot buttons
    /// under the list and, while a selected NPC is still in the cache, the scale and mesh buttons
    /// beside the detail rows.
    /// </summary>
    private void UpdateNpcList(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        Point mousePos, bool leftClicked, int scrollDelta, Rectangle contentRect, int w, int buttonHeight)
    {
        // A selection counts only while its UID is still present in the refreshed cache.
        bool hasSelectedNpc = _selectedNpcUID.HasValue && _npcListCache.Any(e => e.UID == _selectedNpcUID.Value);
        bool hasMeshes = hasSelectedNpc && _availableMeshes.Count > 0;
        // The detail area adds one 16-pixel row for the scale line and another for the mesh line.
        // With both rows shown, the list starts 32 pixels lower than with no selection.
        int detailExtraHeight = (hasSelectedNpc ? 16 : 0) + (hasMeshes ? 16 : 0);
        // The fixed offset stacks the 22-pixel toggle, a 4-pixel gap and 50 pixels for the hint,
        // detail and header text, then adds the optional rows. With no selection, the list starts
        // 76 pixels below the content top.
        int yPos = contentRect.Y + buttonHeight + 4 + 50 + detailExtraHeight;
        int listH = MaxVisibleItems * ListItemHeight;
        _listRect = new Rectangle(contentRect.X + 5, yPos, contentRect.Width - 10, listH);

        if (_listRect.Contains(mousePos) && scrollDelta != 0)
        {
            // Uses the same one-row-per-120 wheel step and the same clamp as the browser, with 12
            // visible rows.
            _scrollOffset -= scrollDelta / 120;
            int max = Math.Max(0, _npcListCache.Count - MaxVisibleItems);
            _scrollOffset = Math.Clamp(_scrollOffset, 0, max);
        }

        _hoveredListIndex = -1;
        if (_listRect.Contains(mousePos))
        {
            int idx = (mousePos.Y - _listRect.Y) / ListItemHeight + _scrollOffset;
            if (idx >= 0 && idx < _npcListCache.Count)
                _hoveredListIndex = idx;
        }

        // A click on empty list space leaves the current selection as it is. A click on a row
        // selects that entity and cancels any pending move.
        if (leftClicked)
        {
            if (_hoveredListIndex >= 0)
            {
                var entry = _npcListCache[_hoveredListIndex];
                _selectedNpcUID = entry.UID;
                _selectedIsSobNpc = entry.IsSobNpc;
                _waitingForMoveTarget = false;
            }
        }

        int screenshotY = yPos + listH + 10;
        int screenshotBtnW = w;

        _screenshotButtonRect = new Rectangle(contentRect.X + 10, screenshotY, screenshotBtnW, buttonHeight);
        _screenshotButtonHovered = _screenshotButtonRect.Contains(mousePos);
        if (leftClicked && _screenshotButtonHovered)
        {
            _startScreenshotMode?.Invoke();
        }

        _monsterScreenshotButtonRect = new Rectangle(contentRect.X + 10, screenshotY + buttonHeight + 5, screenshotBtnW, buttonHeight);
        _monsterScreenshotButtonHovered = _monsterScreenshotButtonRect.Contains(mousePos);
        if (leftClicked && _monsterScreenshotButtonHovered)
        {
            _startMonsterScreenshotMode?.Invoke();
        }

        // Scale +/- and Mesh prev/next buttons
        if (_selectedNpcUID.HasValue)
        {
            // FirstOrDefault on a struct list returns an entry with UID 0 when nothing matches, so
            // a UID of 0 is treated as "not found".
            var npc = _npcListCache.FirstOrDefault(e => e.UID == _selectedNpcUID.Value);
            if (npc.UID != 0)
            {
                int detailLineY = contentRect.Y + buttonHeight + 4 + 16;
                int smallBtnSize = 24;
                int smallBtnH = 16;
                int rightX = contentRect.X + contentRect.Width - 70;

                // Scale - / +
                _scaleMinusBtnRect = new Rectangle(rightX, detailLineY, smallBtnSize, smallBtnH);
                _scalePlusBtnRect = new Rectangle(rightX + smallBtnSize + 4, detailLineY, smallBtnSize, smallBtnH);
                _scaleMinusHovered = _scaleMinusBtnRect.Contains(mousePos);
                _scalePlusHovered = _scalePlusBtnRect.Contains(mousePos);

                if (leftClicked && _scaleMinusHovered)
                {
                    // Scale goes down in steps of 10 and stops at 10. The subtraction happens in
                    // int, so a low scale cannot wrap around. For example, 15 becomes max(10, 5) =
                    // 10. The new value goes in the X slot of edit action 3.
                    ushort newScale = (ushort)Math.Max(10, npc.Scale - 10);
                    SendNpcEditPacket(npc.UID, newScale, 0, 3);
                    _statusMessage = $"Scale: {newScale}%";
                    _statusMessageTimer = 2;
                }
                if (leftClicked && _scalePlusHovered)
                {
                    // Scale goes up in steps of 10 and stops at 500. For example, 495 becomes
                    // min(500, 505) = 500.
                    ushort newScale = (ushort)Math.Min(500, npc.Scale + 10);
                    SendNpcEditPacket(npc.UID, newScale, 0, 3);
                    _statusMessage = $"Scale: {newScale}%";
                    _statusMessageTimer = 2;
                }

                // Mesh < / > (cycle through available meshes)
                if (_availableMeshes.Count > 0)
                {
                    int meshLineY = contentRect.Y + buttonHeight + 4 + 32;
                    _meshPrevBtnRect = new Rectangle(rightX, meshLineY, smallBtnSize, smallBtnH);
                    _meshNextBtnRect = new Rectangle(rightX + smallBtnSize + 4, meshLineY, smallBtnSize, smallBtnH);
                    _meshPrevHovered = _meshPrevBtnRect.Contains(mousePos);
                    _meshNextHovered = _meshNextBtnRect.Contains(mousePos);

                    if (leftClicked && _meshPrevHovered)
                    {
                        // Steps back one place in _availableMeshes and wraps from the first entry
                        // to the last. A mesh not in the list (index -1) also jumps to the last.
                        // For example, with [100, 200, 300] and current mesh 100, the new mesh is
                        // 300.
                        int currentIdx = _availableMeshes.IndexOf(npc.Mesh);
                        int prevIdx = currentIdx <= 0 ? _availableMeshes.Count - 1 : currentIdx - 1;
                        ushort newMesh = (ushort)_availableMeshes[prevIdx];
                        SendNpcEditPacket(npc.UID, newMesh, 0, 4);
                        var prevName = _meshNameResolver?.Invoke((int)newMesh) ?? "";
                        _statusMessage = $"Mesh -> {newMesh}" + (prevName != "" ? $" ({prevName})" : "");
                        _statusMessageTimer = 2;
                    }
                    if (leftClicked && _meshNextHovered)
                    {
                        int currentIdx = _availableMeshes.IndexOf(npc.Mesh);
                        // Steps forward one place and wraps from the last entry to the first. A
                        // mesh not in the list also jumps to the first. For example, with [100,
                        // 200, 300] and current mesh 300, the new mesh is 100.
                        int nextIdx = (currentIdx < 0 || currentIdx >= _availableMeshes.Count - 1) ? 0 : currentIdx + 1;
                        ushort newMesh = (ushort)_availableMeshes[nextIdx];
                        SendNpcEditPacket(npc.UID, newMesh, 0, 4);
                        var nextName = _meshNameResolver?.Invoke((int)newMesh) ?? "";
                        _statusMessage = $"Mesh -> {newMesh}" + (nextName != "" ? $" ({nextName})" : "");
                        _statusMessageTimer = 2;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Paints the toggle and the status line, then the active mode's panel. It uses the rectangles
    /// the last Update computed, and the pixel texture passed in rather than the tab's own.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
    {
        var fontTitle = fontSystem.GetFont(13);
        var fontSmall = fontSystem.GetFont(11);
        var fontTiny = fontSystem.GetFont(10);

        // Mode toggle button at top
        string toggleText = _meshBrowserMode ? "< NPC List" : "Browse Meshes >";
        DrawButton(spriteBatch, fontSmall, pixel, _toggleModeButtonRect, toggleText, _toggleModeButtonHovered);

        // Status message
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            // The status line sits in the bottom 16 pixels of the content area in both modes.
            float statusY = contentRect.Y + contentRect.Height - 16;
            fontSmall.DrawText(spriteBatch, _statusMessage, new System.Numerics.Vector2(contentRect.X + 10, statusY), WarningColor);
        }

        if (_meshBrowserMode)
        {
            DrawMeshBrowser(spriteBatch, fontSmall, fontTiny, contentRect, pixel);
        }
        else
        {
            DrawNpcList(spriteBatch, fontSmall, fontTiny, contentRect, pixel);
        }
    }

    /// <summary>
    /// Draws the filter box with a one-pixel border, the match count, the selected mesh, the
    /// visible rows, a scrollbar when needed, and the three action buttons. Each button is dimmed
    /// when its click would be ignored.
    /// </summary>
    private void DrawMeshBrowser(SpriteBatch spriteBatch, DynamicSpriteFont fontSmall, DynamicSpriteFont fontTiny,
        Rectangle contentRect, Texture2D pixel)
    {
        // Filter textbox background
        spriteBatch.Draw(pixel, _filterRect, FilterBg);
        int ph = 1;
        Color borderColor = _filterInputFocused ? AccentColor : FilterBorder;
        // The four one-pixel strips make the top, bottom, left and right edges. The border uses
        // the accent colour while the box has focus.
        spriteBatch.Draw(pixel, new Rectangle(_filterRect.X, _filterRect.Y, _filterRect.Width, ph), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(_filterRect.X, _filterRect.Bottom - ph, _filterRect.Width, ph), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(_filterRect.X, _filterRect.Y, ph, _filterRect.Height), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(_filterRect.Right - ph, _filterRect.Y, ph, _filterRect.Height), borderColor);

        // An empty filter shows a lone cursor bar when focused and placeholder text when not.
        // Typed text gets a trailing bar only while focused.
        string filterDisplay = _meshFilterText.Length > 0 ? _meshFilterText : (_filterInputFocused ? "|" : "Filter by ID or name...");
        Color filterColor = _meshFilterText.Length > 0 ? TextColor : TextDimColor;
        string cursorSuffix = (_filterInputFocused && _meshFilterText.Length > 0) ? "|" : "";

        fontTiny.DrawText(spriteBatch, filterDisplay + cursorSuffix,
            new System.Numerics.Vector2(_filterRect.X + 6, _filterRect.Y + 3), filterColor);

        fontTiny.DrawText(spriteBatch, $"{_filteredMeshEntries.Count} meshes",
            new System.Numerics.Vector2(_filterRect.Right - 60, _filterRect.Y + 3), TextDimColor);

        // Selected mesh indicator
        if (_selectedBrowserMeshId >= 0)
        {
            string selText = $"Selected: {_selectedBrowserMeshId}";
            var nameRes = _meshNameResolver?.Invoke(_selectedBrowserMeshId);
            if (nameRes != null) selText += $" ({nameRes})";
            fontTiny.DrawText(spriteBatch, selText,
                new System.Numerics.Vector2(contentRect.X + 10, _filterRect.Bottom + 2), GoldColor);
        }

        // Browser list background
        spriteBatch.Draw(pixel, _browserListRect, ListBg);

        // Draws at most 16 rows. Because the offset is clamped, this is zero or more, and an empty
        // result draws no rows.
        int visibleCount = Math.Min(BrowserMaxVisibleItems, _filteredMeshEntries.Count - _browserScrollOffset);
        for (int i = 0; i < visibleCount; i++)
        {
            int entryIdx = i + _browserScrollOffset;
            var entry = _filteredMeshEntries[entryIdx];
            var itemRect = new Rectangle(_browserListRect.X, _browserListRect.Y + i * ListItemHeight,
                _browserListRect.Width, ListItemHeight);

            // The selected row is compared by mesh ID and the hovered row by index, so the
            // selection colour wins when both apply to the same row.
            if (entry.MeshId == _selectedBrowserMeshId)
                spriteBatch.Draw(pixel, itemRect, SelectedColor);
            else if (_browserHoveredIndex == entryIdx)
                spriteBatch.Draw(pixel, itemRect, ListHoverBg);

            // Show name + simulated/modern indicator
            string typeMarker = entry.IsModern ? "[3D]" : "[Sim]";
            var typeColor = entry.IsModern ? GreenColor : AccentColor;
            var nameStr = _meshNameResolver?.Invoke(entry.MeshId) ?? "";
            string displayStr = nameStr != "" ? $"{entry.MeshId} - {nameStr}" : $"{entry.MeshId}";
            // Long labels are cut to 33 characters plus "...", which keeps them at 36 so they do
            // not reach the type marker on the right.
            if (displayStr.Length > 36)
                displayStr = displayStr.Substring(0, 33) + "...";

            fontTiny.DrawText(spriteBatch, displayStr, new System.Numerics.Vector2(itemRect.X + 4, itemRect.Y + 2), TextColor);
            fontTiny.DrawText(spriteBatch, typeMarker, new System.Numerics.Vector2(itemRect.Right - 32, itemRect.Y + 2), typeColor);
        }

        // Scrollbar for mesh browser
        if (_filteredMeshEntries.Count > BrowserMaxVisibleItems)
        {
            int maxScroll = _filteredMeshEntries.Count - BrowserMaxVisibleItems;
            float scrollRatio = maxScroll > 0 ? (float)_browserScrollOffset / maxScroll : 0;
            // Bar height matches the visible fraction of the list, with a minimum of 20 pixels.
            // For example, 288 pixels, 16 rows visible and 64 entries gives 72. At offset 24 of
            // 48, barY is 0.5 × (288 − 72) = 108 below the top.
            int barH = Math.Max(20, _browserListRect.Height * BrowserMaxVisibleItems / _filteredMeshEntries.Count);
            int barY = _browserListRect.Y + (int)((_browserListRect.Height - barH) * scrollRatio);
            var barRect = new Rectangle(_browserListRect.Right - 4, barY, 4, barH);
            spriteBatch.Draw(pixel, barRect, new Color(100, 100, 120, 180));
        }

        // Action buttons
        bool hasMesh = _selectedBrowserMeshId >= 0;
        bool hasNpc = _selectedNpcUID.HasValue;
        // The label shows the selected UID even if that NPC is no longer in the cache, matching
        // the click check in UpdateMeshBrowser.
        string setMeshLabel = hasNpc ? $"Set Mesh on NPC {_selectedNpcUID}" : "Set Mesh (select NPC first)";
        bool canSetMesh = hasMesh && hasNpc;

        DrawActionButton(spriteBatch, fontTiny, pixel, _setMeshBtnRect, setMeshLabel, _setMeshBtnHovered, canSetMesh);
        DrawActionButton(spriteBatch, fontTiny, pixel, _addNpcBtnRect, "Add NPC at Player Pos", _addNpcBtnHovered, hasMesh);
        DrawActionButton(spriteBatch, fontTiny, pixel, _addSobNpcBtnRect, "Add SobNPC at Player Pos", _addSobNpcBtnHovered, hasMesh);
    }

    /// <summary>
    /// Draws the tool hint, the selected entity's detail rows, the list header, the visible rows
    /// with a scrollbar, and the two screenshot buttons. Vertical positions follow the rectangles
    /// UpdateNpcList computed.
    /// </summary>
    private void DrawNpcList(SpriteBatch spriteBatch, DynamicSpriteFont fontSmall, DynamicSpriteFont fontTiny,
        Rectangle contentRect, Texture2D pixel)
    {
        int yPos = contentRect.Y + _toggleModeButtonRect.Height + 4;

        // A pending move takes priority over the Rotate hint. Any other tool shows the generic
        // hint.
        string toolHint = _waitingForMoveTarget ? "Click map to place NPC" :
                          _currentTool == ToolType.Rotate ? "L=CW R=CCW" :
                          "Use toolbar tools";
        fontSmall.DrawText(spriteBatch, toolHint, new System.Numerics.Vector2(contentRect.X + 10, yPos),
            _waitingForMoveTarget ? WarningColor : TextDimColor);
        yPos += 16;

        // Selected NPC details with mesh<>/scale- buttons
        if (_selectedNpcUID.HasValue)
        {
            var npc = _npcListCache.FirstOrDefault(e => e.UID == _selectedNpcUID.Value);
            if (npc.UID != 0)
            {
                // Direction values 0 to 7 go S, SW, W, NW, N, NE, E, SE, which is one step
                // clockwise per value. Any other value shows "?".
                string dirName = npc.Direction switch
                {
                    0 => "S", 1 => "SW", 2 => "W", 3 => "NW",
                    4 => "N", 5 => "NE", 6 => "E", 7 => "SE", _ => "?"
                };
                string detail = $"[{npc.UID}] {npc.Name} M:{npc.Mesh} Dir:{npc.Direction}({dirName})";
                string typeLabel = npc.IsSobNpc ? "[SobNpc]" : "[Npc]";

                fontSmall.DrawText(spriteBatch, detail, new System.Numerics.Vector2(contentRect.X + 10, yPos), TextColor);
                fontSmall.DrawText(spriteBatch, typeLabel, new System.Numerics.Vector2(contentRect.X + contentRect.Width - 60, yPos), AccentColor);
                yPos += 16;

                // Scale row with +/- buttons
                string scaleStr = $"Scale: {npc.Scale}%";
                fontSmall.DrawText(spriteBatch, scaleStr, new System.Numerics.Vector2(contentRect.X + 10, yPos), TextColor);
                DrawButton(spriteBatch, fontSmall, pixel, _scaleMinusBtnRect, "-", _scaleMinusHovered);
                DrawButton(spriteBatch, fontSmall, pixel, _scalePlusBtnRect, "+", _scalePlusHovered);

                // Mesh row with < > buttons
                if (_availableMeshes.Count > 0)
                {
                    yPos += 16;
                    var meshName = _meshNameResolver?.Invoke((int)npc.Mesh) ?? "";
                    // A resolved name is shown if there is one. Otherwise, " (no sprite)" marks a
                    // mesh with no scanned folder, and that line is drawn in the warning colour.
                    bool meshInList = _availableMeshes.Contains((int)npc.Mesh);
                    string meshLine = meshName != "" ? $" ({meshName})" : (!meshInList ? " (no sprite)" : "");
                    string meshStr = $"Mesh: {npc.Mesh}{meshLine}";
                    fontSmall.DrawText(spriteBatch, meshStr, new System.Numerics.Vector2(contentRect.X + 10, yPos),
                        meshInList ? TextColor : WarningColor);
                    DrawButton(spriteBatch, fontSmall, pixel, _meshPrevBtnRect, "<", _meshPrevHovered);
                    DrawButton(spriteBatch, fontSmall, pixel, _meshNextBtnRect, ">", _meshNextHovered);
                }
            }
        }
        else
        {
            fontSmall.DrawText(spriteBatch, "No NPC selected. Click list or map.", new System.Numerics.Vector2(contentRect.X + 10, yPos), TextDimColor);
        }

        // NPC list header
        yPos = _listRect.Y - 14;
        // The header sits 14 pixels above the list. The count includes both NPCs and SobNpcs.
        fontTiny.DrawText(spriteBatch, $"NPCs on map: {_npcListCache.Count}", new System.Numerics.Vector2(contentRect.X + 5, yPos), TextDimColor);

        // List background
        spriteBatch.Draw(pixel, _listRect, ListBg);

        // List items
        int visibleCount = Math.Min(MaxVisibleItems, _npcListCache.Count - _scrollOffset);
        for (int i = 0; i < visibleCount; i++)
        {
            int entryIdx = i + _scrollOffset;
            var entry = _npcListCache[entryIdx];
            var itemRect = new Rectangle(_listRect.X, _listRect.Y + i * ListItemHeight, _listRect.Width, ListItemHeight);

            if (_selectedNpcUID.HasValue && entry.UID == _selectedNpcUID.Value)
                spriteBatch.Draw(pixel, itemRect, SelectedColor);
            else if (_hoveredListIndex == entryIdx)
                spriteBatch.Draw(pixel, itemRect, ListHoverBg);

            string itemText = $"[{entry.UID}] {entry.Name} ({entry.X},{entry.Y}) M:{entry.Mesh}";
            // Row text is cut to 42 characters plus "...", keeping it within 45. SobNpc rows use
            // the accent colour so the two kinds can be told apart.
            if (itemText.Length > 45)
                itemText = itemText[..42] + "...";

            fontTiny.DrawText(spriteBatch, itemText, new System.Numerics.Vector2(itemRect.X + 4, itemRect.Y + 2),
                entry.IsSobNpc ? AccentColor : TextColor);
        }

        // Scrollbar
        if (_npcListCache.Count > MaxVisibleItems)
        {
            int maxScroll = _npcListCache.Count - MaxVisibleItems;
            float scrollRatio = maxScroll > 0 ? (float)_scrollOffset / maxScroll : 0;
            // Uses the same sizing as the browser scrollbar, based on 12 visible rows in a
            // 216-pixel list.
            int barH = Math.Max(20, _listRect.Height * MaxVisibleItems / _npcListCache.Count);
            int barY = _listRect.Y + (int)((_listRect.Height - barH) * scrollRatio);
            var barRect = new Rectangle(_listRect.Right - 4, barY, 4, barH);
            spriteBatch.Draw(pixel, barRect, new Color(100, 100, 120, 180));
        }

        // Screenshot button (after list + detail area)
        DrawButton(spriteBatch, fontSmall, pixel, _screenshotButtonRect, "NPC Screenshots", _screenshotButtonHovered);

        // Monster screenshot button
        DrawButton(spriteBatch, fontSmall, pixel, _monsterScreenshotButtonRect, "Monster Screenshots", _monsterScreenshotButtonHovered);
    }

    /// <summary>
    /// Centres the text by offsetting it half the leftover width and height from the rectangle's
    /// corner.
    /// </summary>
    private void DrawButton(SpriteBatch spriteBatch, SpriteFontBase font, Texture2D pixel, Rectangle rect, string text, bool hovered)
    {
        spriteBatch.Draw(pixel, rect, hovered ? ButtonHoverBg : ButtonBg);
        var textSize = font.MeasureString(text);
        font.DrawText(spriteBatch, text,
            new System.Numerics.Vector2(rect.X + (rect.Width - textSize.X) / 2f,
                rect.Y + (rect.Height - textSize.Y) / 2f), TextColor);
    }

    /// <summary>
    /// A disabled button uses a fixed dark fill and dim text whether or not it is hovered. Only the
    /// colours change; the click checks in Update decide whether anything happens.
    /// </summary>
    private void DrawActionButton(SpriteBatch spriteBatch, SpriteFontBase font, Texture2D pixel, Rectangle rect, string text, bool hovered, bool enabled)
    {
        Color bg = enabled ? (hovered ? ButtonHoverBg : ButtonBg) : new Color(35, 35, 45, 255);
        Color textCol = enabled ? TextColor : TextDimColor;
        spriteBatch.Draw(pixel, rect, bg);
        var textSize = font.MeasureString(text);
        font.DrawText(spriteBatch, text,
            new System.Numerics.Vector2(rect.X + (rect.Width - textSize.X) / 2f,
                rect.Y + (rect.Height - textSize.Y) / 2f), textCol);
    }

    /// <summary>
    /// Draws a hollow square around the selected entity on the map. It returns early before
    /// Initialize has made _pixel, when nothing is selected, or when the selected UID is not in the
    /// cache. The square is orange while waiting for a move target and gold otherwise.
    /// </summary>
    public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
    {
        if (_pixel == null || !_selectedNpcUID.HasValue)
            return;

        var npc = _npcListCache.FirstOrDefault(e => e.UID == _selectedNpcUID.Value);
        if (npc.UID == 0)
            return;

        var entityWorld = mapRenderer.EntityToWorld(npc.X, npc.Y);
        var entityScreen = mapRenderer.WorldToScreen(entityWorld);
        // The half-size scales with zoom. For example, at zoom 1.5, s is 30 and the square is 60
        // by 60 pixels, centred on the entity's screen point.
        int s = (int)(20 * mapRenderer.Zoom);
        var highlightRect = new Rectangle((int)entityScreen.X - s, (int)entityScreen.Y - s, s * 2, s * 2);

        Color highlightColor = _waitingForMoveTarget ? WarningColor : GoldColor;
        int borderThickness = 2;
        spriteBatch.Draw(_pixel, new Rectangle(highlightRect.X, highlightRect.Y, highlightRect.Width, borderThickness), highlightColor);
        spriteBatch.Draw(_pixel, new Rectangle(highlightRect.X, highlightRect.Bottom - borderThickness, highlightRect.Width, borderThickness), highlightColor);
        spriteBatch.Draw(_pixel, new Rectangle(highlightRect.X, highlightRect.Y, borderThickness, highlightRect.Height), highlightColor);
        spriteBatch.Draw(_pixel, new Rectangle(highlightRect.Right - borderThickness, highlightRect.Y, borderThickness, highlightRect.Height), highlightColor);
    }

    /// <summary>
    /// A pending move is checked first, so a Move click on the destination moves the selected NPC
    /// even if another NPC stands there. Otherwise, the nearest entity within two tiles is
    /// selected, and the tool decides what else happens. Clicking empty ground reports that no NPC
    /// was found.
    /// </summary>
    public void OnMapClick(int entityX, int entityY, ToolType tool)
    {
        if (tool == ToolType.Move && _waitingForMoveTarget && _selectedNpcUID.HasValue)
        {
            SendNpcEditPacket(_selectedNpcUID.Value, (ushort)entityX, (ushort)entityY, 0);
            // The cache is patched right away so the overlay and list show the new tile before the
            // next rebuild from WorldState.
            UpdateCacheEntry(_selectedNpcUID.Value, newX: (ushort)entityX, newY: (ushort)entityY);
            _statusMessage = $"Moved NPC {_selectedNpcUID.Value} to ({entityX},{entityY})";
            _statusMessageTimer = 3;
            _waitingForMoveTarget = false;
            LogFile.Write($"[NpcToolsTab] Move NPC {_selectedNpcUID.Value} to ({entityX},{entityY})");
            return;
        }

        // Every tool selects the entity it finds. Tools not listed in the switch do nothing
        // further.
        var foundNpc = FindNpcAtTile(entityX, entityY);
        if (foundNpc != null)
        {
            var npc = foundNpc.Value;
            _selectedNpcUID = npc.UID;
            _selectedIsSobNpc = npc.IsSobNpc;

            switch (tool)
            {
                case ToolType.Select:
                    _waitingForMoveTarget = false;
                    _statusMessage = $"Selected: {npc.Name}";
                    _statusMessageTimer = 2;
                    break;

                case ToolType.Move:
                    _waitingForMoveTarget = true;
                    _statusMessage = "Click destination tile...";
                    _statusMessageTimer = 10;
                    break;

                case ToolType.Remove:
                    // Remove uses edit action 1 with zeroed X and Y, and clears the selection so
                    // the overlay and detail panel stop showing the entity.
                    SendNpcEditPacket(npc.UID, 0, 0, 1);
                    _statusMessage = $"Removed NPC {npc.UID}";
                    _statusMessageTimer = 3;
                    _selectedNpcUID = null;
                    LogFile.Write($"[NpcToolsTab] Remove NPC {npc.UID}");
                    break;

                case ToolType.Rotate:
                    int currentDir = npc.Direction;
                    // Adds one step and wraps from 7 to 0. For example, direction 7 (SE) becomes 0
                    // (S). The new value is sent in the X slot of edit action 2.
                    int newDir = (currentDir + 1) % 8; // clockwise
                    SendNpcEditPacket(npc.UID, (ushort)newDir, 0, 2);
                    UpdateCacheEntry(npc.UID, newDirection: newDir);
                    _statusMessage = $"Rotated NPC {npc.UID} -> dir {newDir}";
                    _statusMessageTimer = 2;
                    LogFile.Write($"[NpcToolsTab] Rotate CW NPC {npc.UID} dir {currentDir}->{newDir}");
                    break;
            }
            return;
        }

        // Stays quiet while a Move target is pending, because that click was handled above.
        if (tool != ToolType.Move || !_waitingForMoveTarget)
        {
            _statusMessage = $"No NPC at ({entityX},{entityY})";
            _statusMessageTimer = 2;
        }
    }

    /// <summary>
    /// A right-click first cancels a pending move, whatever the tool. Only when no move is pending
    /// and the Rotate tool is active does it find an entity, select it and turn it one step
    /// counter-clockwise.
    /// </summary>
    public void OnMapRightClick(int entityX, int entityY)
    {
        if (_waitingForMoveTarget)
        {
            _waitingForMoveTarget = false;
            _statusMessage = "Move cancelled";
            _statusMessageTimer = 2;
            return;
        }

        if (_currentTool == ToolType.Rotate)
        {
            var npc = FindNpcAtTile(entityX, entityY);
            if (npc != null)
            {
                _selectedNpcUID = npc.Value.UID;
                _selectedIsSobNpc = npc.Value.IsSobNpc;
                int currentDir = npc.Value.Direction;
                // Adding 7 and taking the remainder by 8 steps back one place without going
                // negative. For example, 0 (S) becomes 7 (SE).
                int newDir = (currentDir + 7) % 8; // counter-clockwise
                SendNpcEditPacket(npc.Value.UID, (ushort)newDir, 0, 2);
                UpdateCacheEntry(npc.Value.UID, newDirection: newDir);
                _statusMessage = $"Rotated NPC {npc.Value.UID} <- dir {newDir}";
                _statusMessageTimer = 2;
                LogFile.Write($"[NpcToolsTab] Rotate CCW NPC {npc.Value.UID} dir {currentDir}->{newDir}");
            }
        }
    }

    /// <summary>
    /// Patches only the given fields of the first entry with this UID. An unknown UID changes
    /// nothing. The patch lasts only until the next rebuild from WorldState.
    /// </summary>
    private void UpdateCacheEntry(uint uid, ushort? newX = null, ushort? newY = null, int? newDirection = null)
    {
        for (int i = 0; i < _npcListCache.Count; i++)
        {
            if (_npcListCache[i].UID == uid)
            {
                var entry = _npcListCache[i];
                if (newX.HasValue) entry.X = newX.Value;
                if (newY.HasValue) entry.Y = newY.Value;
                if (newDirection.HasValue) entry.Direction = newDirection.Value;
                // The struct was copied out of the list, so it must be stored back for the change
                // to stick.
                _npcListCache[i] = entry;
                break;
            }
        }
    }

    /// <summary>
    /// Returns the entity whose tile is nearest to the click by straight-line distance, within 2
    /// tiles, or null if none is that close. For example, clicking (10,10) accepts an NPC at
    /// (12,10), distance 2, but not one at (11,12), distance about 2.24. The strict comparison
    /// keeps the first, lower-UID entry on a tie.
    /// </summary>
    private NpcListEntry? FindNpcAtTile(int entityX, int entityY)
    {
        NpcListEntry? closest = null;
        double closestDist = double.MaxValue;

        foreach (var entry in _npcListCache)
        {
            double dx = entry.X - entityX;
            double dy = entry.Y - entityY;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist <= 2 && dist < closestDist)
            {
                closest = entry;
                closestDist = dist;
            }
        }

        return closest;
    }

    /// <summary>
    /// Writes, in order, a 32-bit UID, two 16-bit values and a one-byte action. Callers reuse the X
    /// slot for scale, direction or mesh depending on the action: 0 move, 1 remove, 2 rotate, 3
    /// scale, 4 mesh.
    /// </summary>
    private void SendNpcEditPacket(uint uid, ushort x, ushort y, byte action)
    {
        var writer = new PacketWriter(GamePackets.MsgNpcInfo);
        writer.Write(uid);
        writer.Write(x);
        writer.Write(y);
        writer.Write(action);
        _networkManager.Send(writer);
    }

    /// <summary>
    /// Uses the same layout as the edit packet with action 5. The UID slot holds 1 for a SobNpc and
    /// 0 for an NPC, the X slot holds the mesh ID, and the Y slot holds 2.
    /// </summary>
    private void SendAddNpcPacket(ushort meshId, bool isSobNpc)
    {
        var writer = new PacketWriter(GamePackets.MsgNpcInfo);
        writer.Write((uint)(isSobNpc ? 1 : 0));
        writer.Write(meshId);
        writer.Write((ushort)2);
        writer.Write((byte)5);
        _networkManager.Send(writer);
        LogFile.Write($"[NpcToolsTab] SendAddNpc mesh={meshId} isSob={isSobNpc}");
    }

    /// <summary>
    /// Frees only the tab's own 1×1 texture. The pixel texture passed to Draw belongs to the
    /// caller.
    /// </summary>
    public void Dispose()
    {
        _pixel?.Dispose();
    }
}
