/*
 * Builds the map editor's floating, draggable panel: seven tab buttons, five tool buttons and four
 * action buttons, with the active tab's own content drawn beneath them. Each frame, Update
 * rebuilds the layout from the panel position and turns fresh left-button presses into tab, tool
 * or action choices. It then hands the mouse, keyboard and content rectangle to the active
 * IEditorTab, and Draw later paints the same rectangles and passes the content area and world
 * overlay to that tab. Initialize must run before Draw, because drawing needs the one-pixel
 * texture it creates. Save writes the loaded map to disk, Reload reads it back and refreshes every
 * tab, and Upload sends it to the server on a worker task, which HandleUploadAck or a 30-second
 * timeout ends.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Maps;
using RenraDex.Game.MapEditor.Tabs;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RenraDex.Game.MapEditor;

/// <summary>
/// Main UI panel for the map editor with tabs for different editing modes.
/// </summary>
public class MapEditorPanel : IDisposable
{
    /// <summary>
    /// Services passed in by the constructor; the loader and renderer are also shared with the six
    /// map-editing tabs built there.
    /// </summary>
    private readonly GraphicsDevice _graphicsDevice;
    private readonly MapLoader _mapLoader;
    private readonly MapRenderer _mapRenderer;
    private readonly ComposedCoverSystem _composedCoverSystem;
    /// <summary>
    /// Null when the panel was built without a network manager; UploadMapToServer then stops with
    /// "Not connected to server".
    /// </summary>
    private readonly NetworkManager? _networkManager;
    /// <summary>
    /// Invoked by the GM Cmds button; when null, clicking that button does nothing.
    /// </summary>
    private readonly Action? _toggleGmCommands;

    /// <summary>
    /// One white pixel, stretched and tinted by DrawRect; it stays null until Initialize, and Draw
    /// returns early while it is null.
    /// </summary>
    private Texture2D? _pixel;
    /// <summary>
    /// Whole panel bounds, used by IsMouseOver and for the background; rebuilt on every Update from
    /// _panelX and _panelY.
    /// </summary>
    private Rectangle _panelRect;

    // Panel dimensions & position
    private int _panelX = 20;
    /// <summary>
    /// Top-left corner of the panel in screen pixels; only dragging the header changes it, and the
    /// drag clamps it so the 720×840 panel stays inside the viewport.
    /// </summary>
    private int _panelY = 60;
    /// <summary>
    /// Layout sizes in pixels; CalculateLayout and GetContentRect both build on them, so changing
    /// one shifts every row below it and the content rectangle handed to the tabs.
    /// </summary>
    private const int PanelWidth = 720;
    private const int PanelHeight = 840;
    private const int Padding = 14;
    private const int TabHeight = 36;
    private const int ToolbarHeight = 40;
    private const int HeaderHeight = 46;
    private const int ButtonHeight = 36;
    private const int ActionRowHeight = 40;
    private const int RowSpacing = 10;
    private const int StatusBarHeight = 22;

    private const float TitleFontSize = 20f;
    private const float TabFontSize = 14f;
    private const float ToolFontSize = 14f;
    private const float ButtonFontSize = 14f;
    private const float BodyFontSize = 13f;
    private const float StatusFontSize = 13f;

    // Drag state
    private bool _isDragging;
    /// <summary>
    /// Cursor offset from the panel corner, captured when a drag starts, so the panel moves with
    /// the cursor instead of snapping its corner to it.
    /// </summary>
    private int _dragOffsetX;
    private int _dragOffsetY;

    // Tab buttons
    private EditorTab _activeTab = EditorTab.Walkable;
    /// <summary>
    /// Click targets rebuilt every Update; slot i stands for EditorTab value i, so the order must
    /// follow that enum, the _tabs array and the tabNames list in Draw.
    /// </summary>
    private Rectangle[] _tabRects = new Rectangle[7];
    /// <summary>
    /// -1 when the cursor is over no tab; it is used only to tint the hovered tab.
    /// </summary>
    private int _hoveredTabIndex = -1;
    /// <summary>
    /// Also the length of _tabRects, _tabs and the tab name list in Draw.
    /// </summary>
    private const int TabCount = 7;

    // Tool buttons
    private ToolType _currentTool = ToolType.Add;
    /// <summary>
    /// Slot i is cast straight to ToolType, so it must match ToolType value i and the toolNames
    /// order in Draw.
    /// </summary>
    private Rectangle[] _toolRects = new Rectangle[5];
    private int _hoveredToolIndex = -1;

    // Action buttons
    private Rectangle _saveButtonRect;
    private Rectangle _reloadButtonRect;
    private Rectangle _uploadButtonRect;
    private Rectangle _gmButtonRect;
    private bool _saveHovered;
    private bool _reloadHovered;
    private bool _uploadHovered;
    private bool _gmHovered;

    // Upload progress state
    private bool _uploading;
    /// <summary>
    /// Fraction reported by the upload's progress callback; it drives the green fill and the
    /// percent label, and Draw caps the fill at 1.
    /// </summary>
    private float _uploadProgress;
    /// <summary>
    /// Shown under the action row; an empty string hides the line.
    /// </summary>
    private string _uploadStatusText = "";
    private Color _uploadStatusColor = TextDimColor;
    /// <summary>
    /// Seconds left before Update clears the status text; 0 means the text stays until something
    /// replaces it.
    /// </summary>
    private float _uploadStatusTimer;

    // Timeout: if server doesn't respond to MsgMapUpload, auto-cancel after 30s
    private float _uploadAckTimeout;

    // Editor tabs
    private IEditorTab[] _tabs = [];

    /// <summary>
    /// Last frame's mouse, used to spot the released-to-pressed edge of the left button; its
    /// default has the button released, so a button already held on the first Update counts as a
    /// click.
    /// </summary>
    private MouseState _previousMouseState;

    // Colors
    private static readonly Color PanelBg = new(20, 20, 30, 245);
    private static readonly Color TabBg = new(40, 40, 55, 255);
    private static readonly Color TabActiveBg = new(60, 80, 120, 255);
    private static readonly Color TabHoverBg = new(50, 60, 80, 255);
    private static readonly Color ToolbarBg = new(30, 30, 45, 255);
    private static readonly Color ButtonBg = new(45, 45, 65, 255);
    private static readonly Color ButtonHoverBg = new(60, 70, 95, 255);
    private static readonly Color ButtonActiveBg = new(70, 100, 140, 255);
    private static readonly Color SaveButtonBg = new(50, 100, 70, 255);
    private static readonly Color SaveButtonHoverBg = new(70, 130, 90, 255);
    private static readonly Color UploadButtonBg = new(50, 70, 120, 255);
    private static readonly Color UploadButtonHoverBg = new(70, 90, 150, 255);
    private static readonly Color GmButtonBg = new(100, 60, 100, 255);
    private static readonly Color GmButtonHoverBg = new(130, 80, 130, 255);
    private static readonly Color BorderColor = new(80, 80, 100, 255);
    private static readonly Color TextColor = new(220, 220, 230, 255);
    private static readonly Color TextDimColor = new(150, 150, 160, 255);
    private static readonly Color SeparatorColor = new(60, 60, 80, 255);

    // Public properties
    public ToolType CurrentTool => _currentTool;
    public EditorTab ActiveTab => _activeTab;
    /// <summary>Whether a field of the active tab (Sound ID, the mesh filter) has focus.</summary>
    public bool HoldsTypedText => _tabs[(int)_activeTab] is SoundEditorTab { EditingSoundId: true }
        or NpcToolsTab { FilterInputFocused: true };

    /// <summary>Whether the walkable overlay is currently shown.</summary>
    public bool WalkableShowOverlay
    {
        get
        {
            // Relies on slot (int)EditorTab.Walkable holding the WalkableEditorTab; if it does
            // not, the cast gives null and the getter falls back to showing the overlay.
            var wt = _tabs[(int)EditorTab.Walkable] as WalkableEditorTab;
            return wt?.ShowOverlay ?? true;
        }
    }
    /// <summary>Walkable overlay transparency (0.0=opaque, 1.0=transparent).</summary>
    public float WalkableOverlayTransparency
    {
        get
        {
            // Same slot lookup; 0.5 is returned when no walkable tab is found there.
            var wt = _tabs[(int)EditorTab.Walkable] as WalkableEditorTab;
            return wt?.OverlayTransparency ?? 0.5f;
        }
    }

    /// <summary>
    /// Builds the seven tabs in the order the tab buttons and EditorTab indices use. The screenshot
    /// callbacks, world state and name resolver go only to the NPC tools tab, which also gets the
    /// network manager and, when no world state is passed, a new empty one.
    /// </summary>
    public MapEditorPanel(GraphicsDevice graphicsDevice, MapLoader mapLoader, MapRenderer mapRenderer,
        ComposedCoverSystem composedCoverSystem, Action? startNpcScreenshotMode = null,
        Action? startMonsterScreenshotMode = null,
        WorldState? worldState = null, NetworkManager? networkManager = null,
        Func<int, string?>? meshNameResolver = null,
        Action? toggleGmCommands = null)
    {
        _graphicsDevice = graphicsDevice;
        _mapLoader = mapLoader;
        _mapRenderer = mapRenderer;
        _composedCoverSystem = composedCoverSystem;
        _networkManager = networkManager;
        _toggleGmCommands = toggleGmCommands;

        // Initialize editor tabs
        _tabs =
        [
            new TileEditorTab(mapLoader, mapRenderer),
            new CoverEditorTab(mapLoader, mapRenderer),
            new ComposedCoverEditorTab(mapLoader, mapRenderer, composedCoverSystem),
            new WalkableEditorTab(mapLoader, mapRenderer),
            new TeleportEditorTab(mapLoader, mapRenderer),
            new SoundEditorTab(mapLoader, mapRenderer),
            new NpcToolsTab(startNpcScreenshotMode, startMonsterScreenshotMode,
                worldState ?? new WorldState(), networkManager, meshNameResolver)
        ];
    }

    /// <summary>
    /// Must run once before Draw: it creates the white pixel texture and lets each tab set up its
    /// own graphics resources.
    /// </summary>
    public void Initialize()
    {
        _pixel = new Texture2D(_graphicsDevice, 1, 1);
        // Pure white, so the Color given to spriteBatch.Draw becomes the final fill colour
        // unchanged.
        _pixel.SetData(new[] { Color.White });

        foreach (var tab in _tabs)
        {
            tab.Initialize(_graphicsDevice);
        }

        LogFile.Write("[MapEditorPanel] Initialized");
    }

    /// <summary>
    /// Asks every tab, active or not, to re-read its data; ReloadMap calls it after loading, so tab
    /// lists match the map the loader now holds.
    /// </summary>
    public void RefreshData()
    {
        foreach (var tab in _tabs)
        {
            tab.RefreshData();
        }
    }

    /// <summary>Returns true if the mouse cursor is over the panel.</summary>
    public bool IsMouseOver(int mouseX, int mouseY)
        => _panelRect.Contains(mouseX, mouseY);

    /// <summary>Forward keyboard character input to the active editor tab.</summary>
    public void OnTextInput(char c)
    {
        // Typed characters go only to the active tab; the others never see them.
        _tabs[(int)_activeTab].OnTextInput(c);
    }

    /// <summary>
    /// Per-frame entry point. The order matters: timers first, then dragging moves the panel, then
    /// the layout is rebuilt from the new position so hit tests and the tab's content rectangle
    /// match where the panel is drawn, and only then are clicks handled and the active tab updated.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        Rectangle viewport, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition)
    {
        // Update upload status timer (visual feedback fades after transient states)
        if (_uploadStatusTimer > 0)
        {
            // Example: a 4-second message starts fading in Draw once 2 seconds remain, and this
            // branch removes it when the full 4 seconds have passed.
            _uploadStatusTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_uploadStatusTimer <= 0)
            {
                _uploadStatusText = "";
                _uploadStatusTimer = 0;
            }
        }

        // Upload ack timeout: if progress is at 1.0 but ack hasn't arrived, cancel after 30s
        if (_uploading && _uploadProgress >= 0.99f)
        {
            // Seconds accumulate only inside this branch, so time spent before progress reaches
            // 0.99 does not count; past 30 accumulated seconds the flag drops and a red notice
            // shows for 6 seconds.
            _uploadAckTimeout += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_uploadAckTimeout > 30.0f)
            {
                _uploading = false;
                _uploadAckTimeout = 0;
                SetUploadStatus("Server did not respond (timeout)", new Color(200, 80, 80, 255), 6.0f);
            }
        }
        else if (!_uploading)
        {
            // Reset whenever no upload is running, so the next upload starts its wait for the
            // server's reply from zero.
            _uploadAckTimeout = 0;
        }

        // Get current mouse position
        var mousePos = new Point(mouseState.X, mouseState.Y);

        // Left clicks on the header start dragging the panel.
        bool leftClick = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
        // leftClick is true only on the frame the button goes down; leftDown stays true while it
        // is held, which keeps a drag going.
        bool leftDown = mouseState.LeftButton == ButtonState.Pressed;

        _panelRect = new Rectangle(_panelX, _panelY, PanelWidth, PanelHeight);

        // The 46-pixel title strip is the only drag handle; the tabs begin just below it, so a
        // click there never also selects a tab.
        Rectangle headerRect = new(_panelX, _panelY, PanelWidth, HeaderHeight);

        // Start drag
        if (leftClick && headerRect.Contains(mousePos))
        {
            _isDragging = true;
            _dragOffsetX = mousePos.X - _panelX;
            _dragOffsetY = mousePos.Y - _panelY;
        }

        if (_isDragging)
        {
            if (leftDown)
            {
                // Example: on a 1280×1024 viewport X is limited to 0..560 and Y to 0..184; if the
                // viewport is narrower than 720, Math.Max keeps the upper bound at 0 and the panel
                // pins to the left edge.
                _panelX = Math.Clamp(mousePos.X - _dragOffsetX, 0, Math.Max(0, viewport.Width - PanelWidth));
                _panelY = Math.Clamp(mousePos.Y - _dragOffsetY, 0, Math.Max(0, viewport.Height - PanelHeight));
            }
            else
            {
                // Releasing the button anywhere ends the drag, even away from the header.
                _isDragging = false;
            }
        }

        // Update rectangles
        CalculateLayout();

        // Update hover states
        UpdateHoverStates(mousePos);

        // Handle tab clicks
        if (leftClick)
        {
            // All three handlers run for the same click; the tab, tool and action rows do not
            // overlap, so at most one of them acts.
            HandleTabClick(mousePos);
            HandleToolClick(mousePos);
            HandleButtonClicks(mousePos);
        }

        // Update active tab
        _tabs[(int)_activeTab].Update(gameTime, mouseState, keyState, _currentTool,
            hoveredEntityX, hoveredEntityY, hasHoveredPosition, GetContentRect());

        // Saved last, so the next Update compares against this frame's buttons.
        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Places the rows relative to the panel corner: tabs at +46, tools at +92, actions at +142,
    /// each across the inner width of 692 pixels. Integer division leaves a few pixels unused at
    /// each row's right end.
    /// </summary>
    private void CalculateLayout()
    {
        int x = _panelX + Padding;
        int w = PanelWidth - Padding * 2; // 720 - 28 = 692

        // Title bar
        int y = _panelY + HeaderHeight;

        // Tab buttons (7 tabs)
        int tabGap = 4;
        // (692 - 24) / 7 = 95 pixels per tab, with 3 pixels left over.
        int tabWidth = (w - 6 * tabGap) / 7;
        for (int i = 0; i < 7; i++)
        {
            _tabRects[i] = new Rectangle(x + i * (tabWidth + tabGap), y, tabWidth, TabHeight);
        }
        // Advances by HeaderHeight (46), not TabHeight (36), which leaves a 10-pixel gap under the
        // tabs.
        y += HeaderHeight;

        // Tool buttons (5 tools)
        int toolGap = 4;
        int toolCount = 5;
        // (692 - 16) / 5 = 135 pixels per tool button.
        int toolWidth = (w - (toolCount - 1) * toolGap) / toolCount;
        for (int i = 0; i < toolCount; i++)
        {
            _toolRects[i] = new Rectangle(x + i * (toolWidth + toolGap), y, toolWidth, ActionRowHeight);
        }
        y += ActionRowHeight + RowSpacing;

        // Action buttons: Save + Upload + Reload + GM
        int actionGap = 6;
        int actionCount = 4;
        // (692 - 18) / 4 = 168 pixels per action button; Save, Upload, Reload and GM run left to
        // right in that order.
        int actionWidth = (w - (actionCount - 1) * actionGap) / actionCount;
        _saveButtonRect = new Rectangle(x, y, actionWidth, ActionRowHeight);
        _uploadButtonRect = new Rectangle(x + actionWidth + actionGap, y, actionWidth, ActionRowHeight);
        _reloadButtonRect = new Rectangle(x + (actionWidth + actionGap) * 2, y, actionWidth, ActionRowHeight);
        _gmButtonRect = new Rectangle(x + (actionWidth + actionGap) * 3, y, actionWidth, ActionRowHeight);
    }

    /// <summary>
    /// Rectangle handed to the active tab for its own controls. It starts 210 pixels below the
    /// panel top, leaving room for the upload status line under the action row, and ends at the
    /// status bar, so it is 594 pixels tall; Math.Max keeps the height from going negative.
    /// </summary>
    private Rectangle GetContentRect()
    {
        // Content area starts after toolbar
        int contentY = _panelY + HeaderHeight + TabHeight + RowSpacing + ActionRowHeight + RowSpacing + ActionRowHeight + RowSpacing + 18;
        int contentY2 = _panelY + PanelHeight - Padding - StatusBarHeight;

        return new Rectangle(
            _panelX + Padding,
            contentY,
            PanelWidth - Padding * 2,
            Math.Max(0, contentY2 - contentY)
        );
    }

    /// <summary>
    /// Rechecked every frame; only the first matching tab or tool is recorded, and -1 or false
    /// means the cursor is over none.
    /// </summary>
    private void UpdateHoverStates(Point mousePos)
    {
        _hoveredTabIndex = -1;
        for (int i = 0; i < TabCount; i++)
        {
            if (_tabRects[i].Contains(mousePos))
            {
                _hoveredTabIndex = i;
                break;
            }
        }

        _hoveredToolIndex = -1;
        for (int i = 0; i < 5; i++)
        {
            if (_toolRects[i].Contains(mousePos))
            {
                _hoveredToolIndex = i;
                break;
            }
        }

        _saveHovered = _saveButtonRect.Contains(mousePos);
        _reloadHovered = _reloadButtonRect.Contains(mousePos);
        _uploadHovered = _uploadButtonRect.Contains(mousePos);
        _gmHovered = _gmButtonRect.Contains(mousePos);
    }

    /// <summary>
    /// Maps the clicked slot straight to EditorTab; a click outside every tab leaves the current
    /// tab unchanged.
    /// </summary>
    private void HandleTabClick(Point mousePos)
    {
        for (int i = 0; i < TabCount; i++)
        {
            if (_tabRects[i].Contains(mousePos))
            {
                _activeTab = (EditorTab)i;
                LogFile.Write($"[MapEditorPanel] Switched to tab: {_activeTab}");
                break;
            }
        }
    }

    /// <summary>
    /// The slot index becomes the ToolType, and Update and OnMapClick pass that tool on to the
    /// active tab.
    /// </summary>
    private void HandleToolClick(Point mousePos)
    {
        for (int i = 0; i < 5; i++)
        {
            if (_toolRects[i].Contains(mousePos))
            {
                _currentTool = (ToolType)i;
                LogFile.Write($"[MapEditorPanel] Selected tool: {_currentTool}");
                break;
            }
        }
    }

    /// <summary>
    /// An else-if chain, so one click triggers at most one action.
    /// </summary>
    private void HandleButtonClicks(Point mousePos)
    {
        if (_saveButtonRect.Contains(mousePos))
        {
            SaveMap();
        }
        else if (_uploadButtonRect.Contains(mousePos))
        {
            UploadMapToServer();
        }
        else if (_reloadButtonRect.Contains(mousePos))
        {
            ReloadMap();
        }
        else if (_gmButtonRect.Contains(mousePos))
        {
            _toggleGmCommands?.Invoke();
        }
    }

    /// <summary>
    /// Writes a GZip binary file and a JSON export beside it, both under Content/Maps/Edited in the
    /// application folder; with no map loaded it only logs.
    /// </summary>
    private void SaveMap()
    {
        MapData? map = _mapLoader.CurrentMap;
        if (map == null)
        {
            LogFile.Write("[MapEditorPanel] Cannot save - no map loaded");
            return;
        }

        try
        {
            // Inside the try, so a failure to create the folder is reported the same way as a
            // failed save.
            string path = GetMapSavePath(map.Header.MapId);
            MapSerializer.Save(map, path, MapSerializer.CompressionType.GZip);

            string jsonPath = Path.ChangeExtension(path, ".json");
            // Reached only if the binary save did not throw; the JSON file keeps the same name
            // with a .json extension, e.g. map0007.json.
            MapSerializer.ExportJson(map, jsonPath);

            LogFile.Write($"[MapEditorPanel] Saved map {map.Header.MapId} to {path}");
            DebugConsole.Instance.Log($"Map saved: {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            // Errors go both to the log file and to the in-game debug console.
            LogFile.Write($"[MapEditorPanel] Save failed: {ex.Message}");
            DebugConsole.Instance.Log($"ERROR: Save failed - {ex.Message}");
        }
    }

    /// <summary>
    /// Three checks run in order: a busy upload, no loaded map, or no live connection. Each sets a
    /// status message and returns before anything is sent; otherwise the flag and counters reset
    /// and the transfer starts on a worker task, so Update keeps running while it proceeds.
    /// </summary>
    private void UploadMapToServer()
    {
        if (_uploading)
        {
            // No timeout argument, so this notice stays until another status replaces it.
            SetUploadStatus("Upload already in progress...", new Color(200, 200, 80));
            return;
        }

        MapData? map = _mapLoader.CurrentMap;
        if (map == null)
        {
            SetUploadStatus("No map loaded", new Color(200, 80, 80), 4.0f);
            return;
        }

        if (_networkManager == null || !_networkManager.IsConnected)
        {
            SetUploadStatus("Not connected to server", new Color(200, 80, 80), 4.0f);
            return;
        }

        // Set before the task starts, so a second click meanwhile hits the busy check above.
        _uploading = true;
        _uploadProgress = 0f;
        _uploadAckTimeout = 0f;
        SetUploadStatus("Preparing upload...", new Color(200, 200, 80));

        // Not awaited; the outcome reaches the panel through the fields below and later through
        // HandleUploadAck.
        Task.Run(async () =>
        {
            try
            {
                // The status and progress callbacks only write fields, which Update and Draw read
                // on their next pass. Status updates keep the current timer, which is 0 here, so
                // those messages do not fade.
                await MsgMapUpload.SendMapToServerAsync(
                    _networkManager, map,
                    status =>
                    {
                        _uploadStatusText = status;
                        _uploadStatusColor = new Color(200, 200, 80);
                    },
                    progress => _uploadProgress = progress);

                // stay in uploading state until ack
                SetUploadStatus("Waiting for server...", new Color(150, 180, 255), 0f);
            }
            catch (Exception ex)
            {
                // Any exception from the send clears the flag so the button works again, and shows
                // the error for 6 seconds.
                LogFile.Write($"[MapEditorPanel] Upload failed: {ex.Message}");
                SetUploadStatus($"Upload failed: {ex.Message}", new Color(200, 80, 80), 6.0f);
                _uploading = false;
            }
        });
    }

    /// <summary>
    /// autoClears is the number of seconds before Update clears the text, and Draw fades it over
    /// the last 2 of them; 0 keeps the message until it is replaced.
    /// </summary>
    private void SetUploadStatus(string text, Color color, float autoClears = 0f)
    {
        _uploadStatusText = text;
        _uploadStatusColor = color;
        _uploadStatusTimer = autoClears;
    }

    /// <summary>Called when server sends MsgMapUpload ack.</summary>
    public void HandleUploadAck(int mapId, MsgMapUpload.ResultCode result)
    {
        // Ends the upload whatever the result, so the reply timeout in Update stops counting;
        // progress shows full only on success.
        _uploading = false;
        _uploadProgress = result == MsgMapUpload.ResultCode.Success ? 1f : 0f;

        // Every outcome stays visible for 8 seconds; codes without their own case show their raw
        // name.
        switch (result)
        {
            case MsgMapUpload.ResultCode.Success:
                (string msg, Color color) = ($"Map {mapId} saved to server!", new Color(80, 200, 80));
                SetUploadStatus(msg, color, 8.0f);
                break;
            case MsgMapUpload.ResultCode.AuthFailure:
                SetUploadStatus("Upload denied — insufficient permissions", new Color(200, 80, 80), 8.0f);
                break;
            case MsgMapUpload.ResultCode.DataError:
                SetUploadStatus("Upload failed — data verification error", new Color(200, 80, 80), 8.0f);
                break;
            case MsgMapUpload.ResultCode.IoError:
                SetUploadStatus("Upload failed — server I/O error", new Color(200, 80, 80), 8.0f);
                break;
            default:
                SetUploadStatus($"Upload failed — unknown error ({result})", new Color(200, 80, 80), 8.0f);
                break;
        }

        LogFile.Write($"[MapEditorPanel] Upload ack: map={mapId} result={result}");
    }

    private void ReloadMap()
    {
        // A CurrentMapId of 0 or less is taken to mean that nothing is loaded.
        int mapId = _mapLoader.CurrentMapId;
        if (mapId <= 0)
        {
            LogFile.Write("[MapEditorPanel] Cannot reload - no map loaded");
            return;
        }

        try
        {
            // The order matters: the loader replaces the map first, then InvalidateOverlaySort is
            // called on the renderer and the tabs refresh, so both work from the newly loaded map.
            _mapLoader.LoadMapById(mapId);
            _mapRenderer.InvalidateOverlaySort();
            RefreshData();
            LogFile.Write($"[MapEditorPanel] Reloaded map {mapId}");
            DebugConsole.Instance.Log($"Map reloaded: {mapId}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[MapEditorPanel] Reload failed: {ex.Message}");
            DebugConsole.Instance.Log($"ERROR: Reload failed - {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the folder on first use; D4 pads the id to four digits, so map 7 becomes map0007.map
    /// while map 12345 stays map12345.map.
    /// </summary>
    private string GetMapSavePath(int mapId)
    {
        string basePath = AppDomain.CurrentDomain.BaseDirectory;
        string editedDir = Path.Combine(basePath, "Content", "Maps", "Edited");
        if (!Directory.Exists(editedDir))
        {
            Directory.CreateDirectory(editedDir);
        }
        return Path.Combine(editedDir, $"map{mapId:D4}.map");
    }

    /// <summary>
    /// isPrimary chooses between the active tab's click handler, given the current tool, and its
    /// right-click handler; the other tabs are not told.
    /// </summary>
    public void OnMapClick(int entityX, int entityY, bool isPrimary)
    {
        var activeTabInstance = _tabs[(int)_activeTab];

        if (isPrimary)
        {
            // Left click: use current tool
            activeTabInstance.OnMapClick(entityX, entityY, _currentTool);
        }
        else
        {
            // Right click: map editing only.
            activeTabInstance.OnMapRightClick(entityX, entityY);
        }
    }

    /// <summary>
    /// Draws back to front: panel and title, tab row, separator, tools, action buttons, status
    /// line, tab content, then the bottom status bar. Fonts are fetched per size from the
    /// FontSystem on every call.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem)
    {
        // Before Initialize there is no pixel texture, so nothing is drawn.
        if (_pixel == null) return;

        DynamicSpriteFont titleFont = fontSystem.GetFont(TitleFontSize);
        DynamicSpriteFont tabFont = fontSystem.GetFont(TabFontSize);
        DynamicSpriteFont toolFont = fontSystem.GetFont(ToolFontSize);
        DynamicSpriteFont buttonFont = fontSystem.GetFont(ButtonFontSize);
        DynamicSpriteFont bodyFont = fontSystem.GetFont(BodyFontSize);

        // Panel background
        var theme = new ThemePalette();
        ProceduralUI.DrawPanel(spriteBatch, _pixel, _panelRect, theme);

        ProceduralUI.DrawCartouche(spriteBatch, _pixel,
            new Rectangle(_panelX + 10, _panelY + 6, 350, 34),
            theme, "Map Editor", titleFont, icon: UiIcon.Settings);

        // Map info on right side (compact)
        var map = _mapLoader.CurrentMap;
        if (map != null)
        {
            // Right-aligned in the title strip: x is the panel's right edge minus the padding
            // minus the text width, and y centres the text in the 46-pixel header.
            string infoText = $"Map {map.Header.MapId} ({map.Header.Width}x{map.Header.Height})";
            Vector2 infoSize = bodyFont.MeasureString(infoText);
            bodyFont.DrawText(spriteBatch, infoText,
                new Vector2(_panelX + PanelWidth - Padding - infoSize.X, _panelY + (HeaderHeight - infoSize.Y) / 2),
                TextDimColor);
        }

        // Tab buttons
        string[] tabNames = ["Tiles", "Covers", "Composed", "Walkable", "Teleports", "Sounds", "NPC Tools"];
        for (int i = 0; i < TabCount; i++)
        {
            Color bg = TabBg;
            // The active colour takes precedence over hover, so the selected tab never shows the
            // hover tint; the tool row below uses the same rule.
            if ((int)_activeTab == i) bg = TabActiveBg;
            else if (_hoveredTabIndex == i) bg = TabHoverBg;

            DrawRect(spriteBatch, _tabRects[i], bg);
            string label = tabNames[i];
            Vector2 labelSize = tabFont.MeasureString(label);
            tabFont.DrawText(spriteBatch, label,
                new Vector2(_tabRects[i].X + (_tabRects[i].Width - labelSize.X) / 2,
                            _tabRects[i].Y + (_tabRects[i].Height - labelSize.Y) / 2),
                _activeTab == (EditorTab)i ? TextColor : TextDimColor);
        }

        // Separator under tabs
        int sepY = _tabRects[6].Bottom + 2;
        // Sits 2 pixels under the tab row, 84 pixels below the panel top, inside the gap before
        // the tool row.
        DrawRect(spriteBatch, new Rectangle(_panelX + Padding, sepY, PanelWidth - Padding * 2, 1), SeparatorColor);

        // Tool buttons
        string[] toolNames = ["Select", "Add", "Remove", "Move", "Rotate"];
        for (int i = 0; i < 5; i++)
        {
            Color bg = ButtonBg;
            if ((int)_currentTool == i) bg = ButtonActiveBg;
            else if (_hoveredToolIndex == i) bg = ButtonHoverBg;

            DrawRect(spriteBatch, _toolRects[i], bg);
            string label = toolNames[i];
            Vector2 labelSize = toolFont.MeasureString(label);
            toolFont.DrawText(spriteBatch, label,
                new Vector2(_toolRects[i].X + (_toolRects[i].Width - labelSize.X) / 2,
                            _toolRects[i].Y + (_toolRects[i].Height - labelSize.Y) / 2),
                _currentTool == (ToolType)i ? TextColor : TextDimColor);
        }

        ProceduralUI.DrawIconButton(spriteBatch, _pixel, _saveButtonRect, theme,
            _saveHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal,
            UiIcon.Storage, "Save", buttonFont);

        // Unlike the other action buttons, this one is built from plain rectangles, which lets a
        // progress fill sit on top of the base; while uploading, the base turns dark grey and
        // ignores hover.
        Color uploadBg = _uploading
            ? new Color(40, 40, 55)
            : (_uploadHovered ? UploadButtonHoverBg : UploadButtonBg);
        DrawRect(spriteBatch, _uploadButtonRect, uploadBg);

        if (_uploading && _uploadProgress > 0)
        {
            // Example: progress 0.5 on a 168-pixel button fills 84 pixels from the left; Math.Min
            // stops the fill from running past the button.
            int progressWidth = (int)(_uploadButtonRect.Width * Math.Min(_uploadProgress, 1f));
            var progressRect = new Rectangle(_uploadButtonRect.X, _uploadButtonRect.Y,
                                              progressWidth, _uploadButtonRect.Height);
            DrawRect(spriteBatch, progressRect, new Color(50, 120, 70, 200));
        }

        // The cast truncates, so 0.999 reads 99% and 100% appears only when progress is exactly 1.
        string uploadLabel = _uploading
            ? $"{(int)(_uploadProgress * 100)}%"
            : "Upload";
        DrawCenteredText(spriteBatch, buttonFont, uploadLabel, _uploadButtonRect,
            TextColor);

        ProceduralUI.DrawIconButton(spriteBatch, _pixel, _reloadButtonRect, theme,
            _reloadHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal,
            UiIcon.Compose, "Load", buttonFont);

        ProceduralUI.DrawIconButton(spriteBatch, _pixel, _gmButtonRect, theme,
            _gmHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal,
            UiIcon.Settings, "GM Cmds", buttonFont);

        if (!string.IsNullOrEmpty(_uploadStatusText))
        {
            // Fades linearly over the final 2 seconds, so with 1.0 second left alpha is 0.5; a
            // timer of 0 (no auto-clear) or above 2 keeps full strength. Multiplying the Color
            // scales all four channels.
            float statusAlpha = _uploadStatusTimer > 0 && _uploadStatusTimer < 2.0f
                ? _uploadStatusTimer / 2.0f : 1f;
            Color statusColor = _uploadStatusColor * statusAlpha;
            // Drawn 3 pixels under the action row, in the space GetContentRect leaves above the
            // tab content.
            bodyFont.DrawText(spriteBatch, _uploadStatusText,
                new Vector2(_saveButtonRect.X, _saveButtonRect.Bottom + 3),
                statusColor);
        }

        // Content area
        Rectangle contentRect = GetContentRect();
        // The active tab draws after the panel chrome and before the status bar, inside the same
        // rectangle Update gave it.
        _tabs[(int)_activeTab].Draw(spriteBatch, fontSystem, contentRect, _pixel);

        // Status bar at bottom
        int statusBarY = _panelY + PanelHeight - Padding - StatusBarHeight;
        // Placed at the bottom, directly below the last row of the content rectangle.
        var statusRect = new Rectangle(_panelX + Padding, statusBarY, PanelWidth - Padding * 2, StatusBarHeight);
        DrawRect(spriteBatch, statusRect, ToolbarBg);

        // The key-hint line appears only while a map is loaded.
        if (map != null)
        {
            string statusInfo = "Shift+F5 Toggle  •  Shift+F4 GM Command panel  •  Hover map for coords";
            Vector2 statusSize = bodyFont.MeasureString(statusInfo);
            bodyFont.DrawText(spriteBatch, statusInfo,
                new Vector2(statusRect.X + 6, statusRect.Y + (StatusBarHeight - statusSize.Y) / 2),
                TextDimColor);
        }
    }

    /// <summary>
    /// Centres the text by measuring it and splitting the leftover width and height evenly; used
    /// for the Upload label.
    /// </summary>
    private void DrawCenteredText(SpriteBatch spriteBatch, SpriteFontBase font, string text,
        Rectangle rect, Color color)
    {
        Vector2 size = font.MeasureString(text);
        font.DrawText(spriteBatch, text,
            new Vector2(rect.X + (rect.Width - size.X) / 2, rect.Y + (rect.Height - size.Y) / 2),
            color);
    }

    public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem,
        MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
    {
        // Only the active tab draws a world overlay; the other tabs draw nothing there.
        _tabs[(int)_activeTab].DrawWorldOverlay(spriteBatch, fontSystem, mapRenderer, editorRenderer);
    }

    /// <summary>
    /// Uses _pixel without a null check; the drawing code reaches here only after Draw has checked
    /// it.
    /// </summary>
    private void DrawRect(SpriteBatch spriteBatch, Rectangle rect, Color color)
    {
        spriteBatch.Draw(_pixel!, rect, color);
    }

    /// <summary>
    /// Four strips of the given thickness laid along the inside of the rectangle's edges, so the
    /// outline never makes the rectangle larger.
    /// </summary>
    private void DrawBorder(SpriteBatch spriteBatch, Rectangle rect, Color color, int thickness = 1)
    {
        spriteBatch.Draw(_pixel!, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        spriteBatch.Draw(_pixel!, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        spriteBatch.Draw(_pixel!, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        spriteBatch.Draw(_pixel!, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    public void Dispose()
    {
        // Releases the pixel texture and then each tab's resources, in tab order.
        _pixel?.Dispose();
        foreach (var tab in _tabs) tab.Dispose();
        LogFile.Write("[MapEditorPanel] Disposed");
    }
}
