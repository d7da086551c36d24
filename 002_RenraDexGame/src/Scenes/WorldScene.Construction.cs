/*
 * Holds WorldScene's per-scene state and builds the scene's managers, windows and context menus in
 * one constructor. The constructor passes the shared network manager, world state, inventory and
 * theme into each object, and wires their events and callbacks back into scene methods. It also
 * routes window text input through TypingFocus so that only the newest scene receives it. Chat
 * lines handed over by the bottom HUD's client-command callback go to HandleClientCommand, which
 * dispatches on the first word. The companion commands write _companionDirOverride and
 * _companionDebugMode, which other scene code reads. A handler returns true to consume the line
 * and false to leave it unhandled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Chat;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Movement;
using RenraDex.Game.Audio;
using RenraDex.Game.Combat;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering.ModernAssets;
using IoPath = System.IO.Path;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Stopwatch fields start stopped and must be started explicitly; a new Stopwatch reports
        /// zero elapsed time until then.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _clothOptionsClock = new System.Diagnostics.Stopwatch();
        private readonly List<object> _clothOptionsRecords = new List<object>();
        /// <summary>
        /// Default panel size in pixels: 420 wide by 720 tall.
        /// </summary>
        private int _clothOptionsWidth = 420;
        private int _clothOptionsHeight = 720;

        private int _motionStage = -1;
        private readonly List<object> _motionTrace = new List<object>();
        /// <summary>
        /// Keyed by entity UID; each entry pairs the Npc with a mesh id narrowed to ushort.
        /// </summary>
        private readonly Dictionary<uint, (Npc Npc, ushort Mesh)> _companionNpcObserved = new Dictionary<uint, (Npc, ushort)>();
        private readonly HashSet<uint> _companionNpcSeen = new HashSet<uint>();
        /// <summary>
        /// Starts as the shared empty array rather than null, so it can be enumerated or have its
        /// Length read before anything is assigned.
        /// </summary>
        private int[] _companionPerfCacheFamilies = System.Array.Empty<int>();
        private int _companionPerfApplied = -1;
        private readonly List<double> _companionPerfWall = new List<double>();
        private readonly List<double> _companionPerfDraw = new List<double>();
        private readonly List<object> _companionPerfResults = new List<object>();
        /// <summary>
        /// Fixed at three slots, allocated once with the scene.
        /// </summary>
        private int[] _companionPerfGcStart = new int[3];
        private Texture2D[] _smithTiles = new Texture2D[12];
        /// <summary>Debug: override companion direction so all sprites face the same way.
        /// Set to -1 to use real facing. Set to 0-7 to force all on-screen companions to that direction.
        /// Toggle with 'companiondebug' command, change with 'companiondir &lt;n&gt;'.</summary>
        private int _companionDirOverride = -1;

        /// <summary>
        /// Enabled by default.
        /// </summary>
        private bool _useMcmModels = true;
        private float _playerModelZoom = 0.6f;
        /// <summary>
        /// Passed to the Camera in the constructor. Field initializers run before the constructor
        /// body, so the value is already set when the camera is built.
        /// </summary>
        private readonly Vector2 _isoOriginOffset = new Vector2(512f, 200f);
        /// <summary>Animation browser: discovered Animation/*.bin files.</summary>
        private List<string> _animationFiles = new List<string>();
        /// <summary>Animation browser: current file being viewed.</summary>
        private string _currentAnimationFile = "";
        /// <summary>Animation browser: current sub-directory (relative to Animation/).</summary>
        private string _animationBrowserDir = "";
        /// <summary>Animation browser: cached bone screen positions for the displayed model.</summary>
        private Vector2[] _allBoneScreenPositions = System.Array.Empty<Vector2>();
        /// <summary>Animation browser: parent indices for bone hierarchy lines.</summary>
        private int[] _boneParentIndices = System.Array.Empty<int>();
        /// <summary>Animation browser: cached weapon-attach bone index.</summary>
        private int _weaponBoneIndex = -1;
        /// <summary>Animation browser: cached hair-attach bone index.</summary>
        private int _hairBoneIndex = -1;
        /// <summary>
        /// 0.016 seconds is roughly one frame at 60 frames per second, so the field holds a
        /// plausible step before any real one is stored.
        /// </summary>
        private float _lastDeltaTime = 0.016f;

        /// <summary>
        /// The key is a (UID, string) pair, so one entity can run several independent timers, one
        /// per distinct string.
        /// </summary>
        private readonly Dictionary<(uint, string), float> _xpAuraTimers = new();
        private readonly Dictionary<uint, float> _cycloneTrailTimers = new();
        private string _reconnectStatusMessage = "";

        private readonly RenraDex.Game.UI.CompanionFacePortraits _companionFacePortraits = new RenraDex.Game.UI.CompanionFacePortraits();
        
        // Weather system
        private Dictionary<int, RenraDex.Game.Rendering.WeatherType[]> _mapBaseWeather = new();
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated without a null check.
        /// </summary>
        private RenraDex.Game.Rendering.WeatherType[] _currentForcedWeather = Array.Empty<RenraDex.Game.Rendering.WeatherType>();
        private Dictionary<int, List<WeatherZone>> _mapWeatherZones = new();
        /// <summary>
        /// The default screen positions in pixels for the weather (50,100), shadow (250,100) and
        /// mesh viewer (450,50) panels are kept in the next six fields.
        /// </summary>
        private int _weatherPanelX = 50;
        private int _weatherPanelY = 100;
        private int _shadowPanelX = 250;
        private int _shadowPanelY = 100;
        private int _meshViewerX = 450;
        private int _meshViewerY = 50;
        private int _lastTeleportId = -1;
        /// <summary>
        /// Both eye flicker values start at 1.0.
        /// </summary>
        private float _curtainLeftEyeFlicker = 1.0f;
        private float _curtainRightEyeFlicker = 1.0f;
        private readonly List<EyeParticle> _curtainEyeParticles = new List<EyeParticle>();
        /// <summary>
        /// A parameterless Random gets its own default seed, so particle sequences differ between
        /// scenes.
        /// </summary>
        private Random _curtainEyeRandom = new Random();
        
        private Dictionary<uint, int> _vendorBoothCoverIds = new Dictionary<uint, int>();

        private int _woodcuttingOverlayIndex = -1;
        private readonly HashSet<int> _cutStaticOverlays = new HashSet<int>();
        private readonly HashSet<int> _cutAnimatedOverlays = new HashSet<int>();
        /// <summary>
        /// Keyed by NPC UID; each entry stores the campfire's x, y and a status integer.
        /// </summary>
        private readonly Dictionary<uint, (int x, int y, int status)> _campfireNpcIds = new Dictionary<uint, (int x, int y, int status)>();
        /// <summary>
        /// Keyed by world tile coordinates rather than UID, so a position lookup needs no NPC.
        /// </summary>
        private readonly Dictionary<(int worldX, int worldY), int> _campfireCoverIds = new Dictionary<(int worldX, int worldY), int>();
        /// <summary>World (tile) positions of campfires that have an active NPC.</summary>
        private readonly List<(int worldX, int worldY)> _campfireLabelPositions = new List<(int worldX, int worldY)>();

        // FPS Counter caching (avoid per-frame string allocation)
        private string _cachedFpsText = "";
        /// <summary>
        /// -1 differs from any non-negative FPS value, so the first real reading always builds the
        /// cached text.
        /// </summary>
        private int _cachedFpsValue = -1;

        // Ping display caching (mirrors the FPS cache -- only regenerates the
        // string when the integer ms changes, so the per-frame DrawString
        // doesn't allocate a fresh "XXms" every frame).
        private string _cachedPingText = "";
        /// <summary>
        /// Same -1 seed as the FPS cache, so the first ping reading always produces a string.
        /// </summary>
        private int _cachedPingValue = -1;

        /// <summary>
        /// Seeded with the raw value 0xFF cast to the enum rather than with a named member.
        /// </summary>
        private RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay _lastAppliedTimeOfDay
            = (RenraDex.Core.Network.Packets.MsgDayCycleInfo.TimeOfDay)0xFF;

        // Auto-jump: queue of waypoints to move through after a jump request is sent
        private Queue<(int X, int Y)> _jumpPathQueue = new Queue<(int X, int Y)>();
        /// <summary>
        /// DateTime.MinValue makes the elapsed time since this stamp enormous, so a time-based
        /// throttle compared against it passes on first use.
        /// </summary>
        private DateTime _lastFootstepTime = DateTime.MinValue;
        private DateTime _lastCivilianQueryTime = DateTime.MinValue;
        /// <summary>Cached list built once per Draw to avoid per-frame Concat + ToList allocations.</summary>
        private readonly List<Player> _entityRenderList = new List<Player>();
        /// <summary>
        /// One comparer instance is created per scene and reused for every sort, so no comparer is
        /// allocated per frame.
        /// </summary>
        private readonly PlayerYComparer _playerYComparer = new PlayerYComparer();
        private readonly List<Npc> _npcRenderList = new List<Npc>();
        private readonly List<SobNpc> _sobNpcRenderList = new List<SobNpc>();
        /// <summary>Current center broadcast message (orange text)</summary>
        private string _centerBroadcastText = string.Empty;

        /// <summary>Current top center text (white)</summary>
        private string _centerTopText = string.Empty;


        /// <summary>Unified scene item for depth-sorted ground prop + player rendering.</summary>
        private readonly List<(float depthKey, SceneItemType type, int index)> _sceneItems = new List<(float depthKey, SceneItemType type, int index)>();
        /// <summary>Batched effect draw sorting.</summary>
        private readonly List<(float depthKey, int index)> _effectSortItems = new List<(float, int)>();
        /// <summary>
        /// Deaths are held here instead of being applied at once.
        /// </summary>
        private readonly DeferredCombatDeathQueue _pendingBowDeaths = new DeferredCombatDeathQueue();
        private readonly HashSet<uint> _loggedNpcDirs = new HashSet<uint>();
        /// <summary>
        /// Measured string sizes keyed by the exact text; different text, even by case, gets its
        /// own entry.
        /// </summary>
        private readonly Dictionary<string, Microsoft.Xna.Framework.Vector2> _nameMeasureCache = new();
        /// <summary>Smaller-font RenderTarget text measurement cache.</summary>
        private readonly Dictionary<string, Microsoft.Xna.Framework.Vector2> _smallNameMeasureCache = new();
        /// <summary>
        /// Keyed by player UID.
        /// </summary>
        private readonly Dictionary<uint, int> _drawnModernPlayerLods = new();
        /// <summary>Cached list of visible floor items, refilled each Draw.</summary>
        private readonly List<FloorItemRenderData> _floorItemRenderCache = new();
        private float _floorLootRenderScale = 1f;
        private readonly FloorLootFocus _floorLootFocus = new();
        /// <summary>Official money badges for floor loot, keyed by sack amount.</summary>
        private readonly Dictionary<uint, Texture2D> _floorMoneyIcons = new Dictionary<uint, Texture2D>();
        /// <summary>Deferred floor loot sounds.</summary>
        private readonly List<FloorItem> _pendingFloorLootSounds = new List<FloorItem>();
        private readonly Stopwatch _measuredLoadClock = new Stopwatch();
        private readonly Stopwatch _qualarexClothProbeClock = new Stopwatch();
        private readonly Stopwatch _qualarexClothStageClock = new Stopwatch();
        /// <summary>
        /// Each sample list is preallocated to 4096 entries, so the first 4096 additions need no
        /// internal resize.
        /// </summary>
        private readonly List<double> _qualarexClothFrames = new(4096);
        private readonly List<double> _qualarexClothDraws = new(4096);
        private readonly List<double> _qualarexClothSolverTimes = new(4096);
        private readonly List<double> _qualarexClothTransferTimes = new(4096);
        private readonly List<object> _qualarexClothReports = new();
        private readonly List<bool> _qualarexClothChecks = new();
        /// <summary>
        /// Phase index starting at -1, below the first list index 0.
        /// </summary>
        private int _qualarexClothPhaseIndex = -1;
        private readonly Dictionary<uint, Player> _maleObserved = new();
        private readonly Dictionary<uint, int> _maleObservedMeshes = new();
        private readonly HashSet<uint> _maleFallbackDrawn = new();
        private readonly HashSet<uint> _malePlaceholderDrawn = new();
        private readonly Dictionary<uint, bool> _maleWasDead = new();
        private readonly Dictionary<uint, CompanionTurnSmoothing> _maleTurning = new();
        private readonly HashSet<uint> _maleSeen = new();
        private readonly Dictionary<uint, string> _maleRoute = new();
        private readonly HashSet<uint> _maleDrawn = new();
        private int _correctionConflictStage = -1;
        private int _maleProbeCaptured = -1;
        private int _maleProbeAppliedStage = -1;
        private readonly List<double> _maleStageFrameMs = new();
        private readonly List<double> _maleStageDrawMs = new();
        private readonly List<object> _maleProbeFrames = new();
        private readonly HashSet<uint> _liveQualarexUids = new();
        private readonly HashSet<uint> _liveQualarexSeen = new();
        private readonly List<uint> _liveQualarexRemoved = new();
        private readonly Dictionary<uint, Player> _liveQualarexObservedPlayers = new();
        private readonly HashSet<uint> _qualarexDefaultDrawnThisFrame = new();
        private readonly Dictionary<uint, int> _qualarexDefaultDrawCounts = new();
        private readonly Dictionary<uint, float> _qualarexDefaultDrawAlpha = new();
        private readonly Stopwatch _qualarexDefaultReadyClock = new();
        private readonly Stopwatch _qualarexDefaultWaitClock = new();
        private readonly List<double> _qualarexDefaultFrameMs = new();
        private readonly List<double> _qualarexDefaultDrawMs = new();
        private readonly Dictionary<uint, object> _qualarexDefaultDrawSnapshots = new();
        private int _meshViewerSelectedIndex = -1;
        private string _meshViewerFilterText = string.Empty;
        private bool _meshViewerAutoRotate = true;
        private int _meshViewerPreviewMeshId = -1;
        private int _meshViewerCachedMeshId = -1;

        /// <summary>
        /// One appearance tracker and one civilian appearance object are kept for the life of the
        /// scene.
        /// </summary>
        private readonly RenraDex.Core.Modern.ModernAppearanceTracker _modernAppearances = new();
        private readonly RenraDex.Core.Modern.ModernCivilianAppearance _modernCivilians = new();
        private readonly HashSet<uint> _modernVisibleActors = new HashSet<uint>();
        private int _modernLocalLod = -1;
        private readonly ModernWorldAdmission _modernAdmission = new ModernWorldAdmission();
        /// <summary>Monster render targets from last frame, readable by player
        /// targeting code.</summary>
        private readonly List<(Player monster, Rectangle bounds)> _monsterScreenTargets = new();
        private readonly ModernGaitCalibration _gaitCalibration = new();
        private PlayerLocomotionTuning _locomotionTuning = PlayerLocomotionTuning.Default;
        private CaptureDirection _currentDir = CaptureDirection.Dir1;
        private readonly PlayerStatusIconHud _playerStatusIcons = new();
        private readonly UiSurfaceLayout _uiLayout = new();
        private string _inventoryUiRoot = "";
        private readonly Stopwatch _qualarexActionsClock = new();
        private readonly Stopwatch _qualarexActionsWait = new();
        private readonly List<double> _qualarexActionsFrames = new();
        private readonly List<double> _qualarexActionsDraws = new();
        private readonly List<double> _qualarexActionsSolver = new();
        private readonly List<double> _qualarexActionsTransfer = new();
        private readonly List<object> _qualarexActionsPhases = new();
        private readonly List<object> _qualarexActionsShots = new();
        private readonly List<object> _qualarexActionsEvents = new();
        private readonly List<bool> _qualarexActionsChecks = new();
        private int _qualarexActionsPhase = -1;
        /// <summary>
        /// NaN until assigned; every ordered comparison with NaN is false and NaN never equals
        /// itself, so an unset value cannot pass a threshold check.
        /// </summary>
        private double _qualarexActionsTerminalOwn = double.NaN;
        private double _qualarexActionsTerminalOther = double.NaN;
        /// <summary>
        /// Parsed once from the process command line when the scene is constructed; field
        /// initializers run before the constructor body.
        /// </summary>
        private readonly QualarexQaSettings _qualarexQa = ParseQualarexQaOptions(Environment.GetCommandLineArgs());
        private readonly List<double> _qualarexFrameTimes = new();
        private readonly List<double> _qualarexDrawCpuTimes = new();
        private readonly Stopwatch _qualarexPoseClock = new();
        private readonly Stopwatch _qualarexReadyClock = new();
        private readonly Stopwatch _qualarexMeasurementClock = new();
        private string _qualarexTransitionFrom = "Initial";
        private readonly List<object> _qualarexTransitions = new();
        private readonly List<double> _qualarexTransitionDrawTimes = new();
        private readonly List<object> _qualarexCaptureRecords = new();

        /// <summary>
        /// Order matters throughout this constructor. _inventory is read from worldState before the
        /// windows that take it. _chatManager exists before BottomHud, which takes it.
        /// _voiceChatManager exists before the voice UI and options window, and _skillManager
        /// exists before CombatManager, SkillBox, SkillSlot and SetSkillManager. Moving a
        /// construction below its first use would pass a null field.
        /// </summary>
        public WorldScene(Game1 game, NetworkManager networkManager, WorldState worldState, bool qualarexOffline = false) : base(game)
        {
            _qualarexOffline = qualarexOffline;
            _networkManager = networkManager;
            _worldState = worldState;
            Theme = game.Theme;
            // The camera takes the graphics device's viewport as it is at construction.
            _camera = new Camera(game.GraphicsDevice.Viewport, _isoOriginOffset);
            _inventory = worldState.Inventory;
            _chatManager = new ChatManager(networkManager);
            _bottomHud = new BottomHud(game, _chatManager);
            // += adds to the event's handlers, while the two assignments below replace whatever
            // single delegate the property held.
            _bottomHud.OnXpSkillActivated += OnXpSkillActivated;
            _bottomHud.OnCompanionMessageSend = HandleCompanionChatMessage;
            _bottomHud.OnClientCommand = HandleClientCommand;
            _dialogSystem = new DialogSystem(networkManager);

            // Every text-input event from the game window is forwarded to whatever currently holds
            // typing focus, this scene's open windows; the handler is attached once per window, so
            // a later scene replaces the holder instead of adding a second delivery.
            game.Window.TextInput -= TypingFocus.Receive;
            // Removing a handler that was never subscribed is a no-op for C# events, so the first
            // scene needs no special case before subscribing.
            game.Window.TextInput += TypingFocus.Receive;
            TypingFocus.Holder = TypeIntoFocusedWindow;

            // Wire VoiceChatManager
            _voiceChatManager = new VoiceChatManager(networkManager, worldState);

            _voiceChatUI = new VoiceChatUI(_voiceChatManager, worldState);
            // Voice chat starts at once only for a networked, non-offline session with consent
            // value 1. Value 0 only queues a consent prompt. Any other value, or an offline or
            // local-only session, does neither.
            if (!qualarexOffline && !networkManager.IsLocalOnly && PerformanceSettings.VoiceChatConsent == 1)
            {
                _voiceChatManager.Enable();
            }
            else if (!qualarexOffline && !networkManager.IsLocalOnly && PerformanceSettings.VoiceChatConsent == 0)
            {
                _pendingVoiceChatConsentPrompt = true;
            }

            _statusWindow = new StatusWindow(game, game.Theme);
            // The status window calls back into the scene to draw its preview instead of rendering
            // the model itself.
            _statusWindow.DrawModernPreview = TryDrawModernStatusPreview;
            _inventoryWindow = new InventoryWindow(_inventory, networkManager, game.Theme);
            _craftingWindow = new CraftingWindow(_inventory, networkManager, game.Theme);
            _recipeBookPanel = new RecipeBookPanel(_inventory, game.Theme);
            _recipeTrackerOverlay = new RecipeTrackerOverlay(_inventory, game.Theme);
            _cookingWindow = new CookingWindow(_inventory, networkManager, game.Theme);
            _offlineRewardsWindow = new OfflineRewardsWindow(networkManager, game.Theme);
            _dailyRewardsWindow = new DailyRewardsWindow(networkManager, game.Theme);
            _streakLeaderboardWindow = new StreakLeaderboardWindow(networkManager, game.Theme);
            _questsWindow = new QuestsWindow(networkManager, game.Theme);
            _claimRewardOverlay = new ClaimRewardOverlay();
            // The daily rewards window reaches other windows through events: the leaderboard shows
            // and requests its data, and achievements open the Journal.
            _dailyRewardsWindow.OnLeaderboardRequested += () =>
            {
                _streakLeaderboardWindow.Visible = true;
                _streakLeaderboardWindow.RequestLeaderboard();
            };
            _dailyRewardsWindow.OnAchievementsRequested += () =>
            {
                // The chest closes, since the Journal it opens lies under it.
                _dailyRewardsWindow.Hide();
                _questsWindow.Visible = true;
                _questsWindow.RequestAchievements();
            };
            // Both reward sources share one claim-animation handler.
            _dailyRewardsWindow.OnClaimAnimation += FireClaimAnimation;
            _questsWindow.OnClaimAnimation += FireClaimAnimation;
            // Together with the achievements handler above, the quests and daily rewards windows
            // can each open the other and ask it for fresh data.
            _questsWindow.OnDailyRewardsRequested += () => { _dailyRewardsWindow.Visible = true; _dailyRewardsWindow.RequestData(); };
            _lockWindow = new LockWindow(networkManager,
                uid => _inventory.GetItem(uid), game.Theme);
            _composeWindow = new ComposeWindow(_inventory, networkManager, game.Theme);
            _tradeWindow = new TradeWindow(_inventory, networkManager, game.Theme);
            _warehouseWindow = new WarehouseWindow(networkManager, game.Theme);
            _materialBankerWindow = new MaterialBankerWindow(networkManager, game.Theme);
            _shopWindow = new ShopWindow(game.Theme);
            _vendorSetupWindow = new VendorSetupWindow(game.Theme);
            _vendorBrowseWindow = new VendorBrowseWindow(game.Theme);
            _weaponBrowserWindow = new WeaponBrowserWindow(game.Theme);
            _appearanceBrowserWindow = new AppearanceBrowserWindow(game.Theme);
            _boneBrowserWindow = new BoneBrowserWindow(game.Theme);
            _optionsWindow = new OptionsWindow(_voiceChatManager, game.Theme);
            // The bug report window receives a callback and asks the scene for a development
            // snapshot when it needs one.
            _bugReportWindow = new BugReportWindow(GetSceneDevelopmentSnapshot);
            // Report Bug both shows the window and raises it above the others.
            _optionsWindow.OnReportBugClicked = () => { _bugReportWindow.Visible = true; _bugReportWindow.BringToFront(); };
            _messageBoxUI = new MessageBoxUI();
            _screenNotification = new ScreenNotification();
            _dayCycleClock = new DayCycleClock();
            _skillManager = new SkillManager();
            // Combat needs the skill manager created just above, along with the world state and
            // network manager.
            _combatManager = new CombatManager(_worldState, _skillManager, _networkManager);
            _damageDisplay = new DamageDisplay();
            _chatBubbleDisplay = new ChatBubbleDisplay();
            _playerFaceAtlas = new PlayerFaceAtlas();
            // Both LoadAsync calls are started and not awaited here, so construction continues
            // while they run.
            _playerFaceAtlas.LoadAsync();
            _companionFacePortraits.LoadAsync(null);
            // The face picker receives the atlas whose load was only started above.
            _facePickerWindow = new FacePickerWindow(_networkManager, _playerFaceAtlas, game.Theme);

            _chatManager.LocalMessageSent += OnLocalChatMessageSent;
            // A null spell maps to type 0 through the null-conditional access, so clearing the
            // selection also clears the status window's highlight.
            _skillManager.OnSelectedSpellChanged += s => _statusWindow.SetSelectedSpell(s?.Type ?? 0);

            _skillBox = new SkillBox(_skillManager);
            _skillSlot = new SkillSlot(_skillManager);
            _reviveButton = new ReviveButton();
            _reviveButton.OnReviveClicked += OnReviveClicked;
            _statusWindow.SetSkillManager(_skillManager);
            _statusWindow.OnSpellSelected += OnStatusWindowSpellSelected;

            // Wire Context Menus
            _civilianContextMenu = new CivilianContextMenu(networkManager);

            _companionContextMenu = new CompanionContextMenu(networkManager);
            _companionContextMenu.OnStatusRequested = OpenCompanionStatus;
            // The companion talk handler takes every chat request; the plain chat only marks
            // the companion as the NPC that the server's dialog replies go to.
            _companionContextMenu.OnChatRequested = (uid, mesh) => { _currentNpcUID = uid; _currentNpcMesh = (ushort)mesh; };
            // Every AI chat request builds a fresh CompanionTalkHandler bound to this scene, so no
            // handler state carries over between requests.
            _companionContextMenu.OnAIChatRequested = (uid, mesh, prompt) => new CompanionTalkHandler { scene = this }.TalkToCompanion(uid, mesh, prompt);
        }

        private static string GetCompanionRejectionLine(uint mesh)
        {
            return mesh switch
            {
                50010 => "Forgive me — my counsel is reserved for another. Seek your own companion.",
                50020 => "Sorry, friend. I run with my own. Go find yours.",
                50030 => "Aw, I'd love to chat — but I'm with someone else right now! Go on!",
                50040 => "Wrong companion. I don't speak with strangers — find your own.",
                _ => "Sorry, I can't speak with you.",
            };
        }

        /// <summary>
        /// Handles local debug chat commands. Returns true if handled.
        /// </summary>
        private bool HandleClientCommand(string chatText)
        {
            // Null, empty or whitespace-only text is reported as not handled.
            if (string.IsNullOrWhiteSpace(chatText)) return false;
            // Trimming and splitting with RemoveEmptyEntries drops repeated spaces, so "
            // companiondir   3 " becomes ["companiondir", "3"].
            var parts = chatText.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            // Keywords match case-insensitively, so "YunTest" and "yuntest" both route to the
            // preview command.
            if (parts[0].Equals("yuntest", StringComparison.OrdinalIgnoreCase))
                return HandleQualarexLocalPreviewCommand(parts);

            if (parts[0].Equals("companionmodel", StringComparison.OrdinalIgnoreCase))
                return HandleCompanionModelCommand(parts);
            if (parts[0].Equals("companiondir", StringComparison.OrdinalIgnoreCase))
                return HandleCompanionDirCommand(parts);
            if (parts[0].Equals("companiondebug", StringComparison.OrdinalIgnoreCase))
                return HandleCompanionDebugCommand(parts);

            // Any first word other than the listed keywords is reported as not handled.
            if (!parts[0].Equals("companionanim", StringComparison.OrdinalIgnoreCase))
                return false;
            // Failure paths still return true, so a malformed or unusable command is consumed
            // after its message is shown.
            if (_companionSystem == null) { _chatManager.AddSystemMessage("companionanim: companion system not available."); return true; }
            // Enum.TryParse also accepts numeric text such as "99" and returns an undefined value,
            // so IsDefined rejects it and the usage text is shown. Matching is case-insensitive.
            if (parts.Length < 2 || !Enum.TryParse<CompanionAnim>(parts[1], true, out var state) || !Enum.IsDefined(typeof(CompanionAnim), state))
            {
                _chatManager.AddSystemMessage("Usage: companionanim <state> [dir 0-7]. States: " + string.Join(", ", Enum.GetNames(typeof(CompanionAnim))));
                return true;
            }
            int? dirFilter = null;
            if (parts.Length >= 3)
            {
                // Directions run from 0 to 7 inclusive, eight values; "companionanim <state> 8"
                // fails here.
                if (!int.TryParse(parts[2], out var d) || d < 0 || d > 7)
                {
                    _chatManager.AddSystemMessage("companionanim: dir must be 0-7. " + "Usage: companionanim <state> [dir 0-7]. States: " + string.Join(", ", Enum.GetNames(typeof(CompanionAnim))));
                    return true;
                }
                dirFilter = d;
            }
            int changed = 0;
            if (_worldState != null)
            {
                // Only players whose mesh the companion system recognizes are changed; the count
                // covers exactly those players.
                foreach (var p in _worldState.Players)
                {
                    if (!_companionSystem.IsCompanionMesh((int)p.Mesh)) continue;
                    // The direction is set only when one was given; otherwise each companion keeps
                    // its current facing.
                    if (dirFilter.HasValue) _companionSystem.SetDirection(p.UID, dirFilter.Value);
                    _companionSystem.SetState(p.UID, state);
                    changed++;
                }
            }
            // For example, with direction 3 and two companions the message reads "companionanim:
            // set <state> dir3 on 2 companion(s)."
            _chatManager.AddSystemMessage($"companionanim: set {state}{(dirFilter.HasValue ? $" dir{dirFilter.Value}" : "")} on {changed} companion(s).");
            return true;
        }

        /// <summary>
        /// Accepts "off" or "clear" (any case) to reset the override to -1, or an integer from 0 to
        /// 7 to force that facing. Anything else, such as "8" or "left", shows usage. Every path
        /// returns true.
        /// </summary>
        private bool HandleCompanionDirCommand(string[] parts)
        {
            if (parts.Length < 2) { _chatManager.AddSystemMessage("Usage: companiondir <0-7|off>"); return true; }
            var sub = parts[1];
            if (sub.Equals("off", StringComparison.OrdinalIgnoreCase) || sub.Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                _companionDirOverride = -1;
                _chatManager.AddSystemMessage("Companion direction override cleared (using real server facing).");
                return true;
            }
            if (!int.TryParse(sub, out var d) || d < 0 || d > 7) { _chatManager.AddSystemMessage("Usage: companiondir <0-7|off>"); return true; }
            _companionDirOverride = d;
            _chatManager.AddSystemMessage($"Companion direction override -> {d} (all on-screen companions face billboard dir {d}).");
            return true;
        }

        /// <summary>
        /// "on" only turns on debug mode and leaves any direction override in place. "off" turns
        /// the mode off and also resets the override to -1, so leaving debug mode restores real
        /// facing. Other arguments show usage, and every path returns true.
        /// </summary>
        private bool HandleCompanionDebugCommand(string[] parts)
        {
            if (parts.Length < 2) { _chatManager.AddSystemMessage("Usage: companiondebug <on|off>"); return true; }
            var sub = parts[1];
            if (sub.Equals("on", StringComparison.OrdinalIgnoreCase))
            {
                _companionDebugMode = true;
                _chatManager.AddSystemMessage("Companion debug mode ON — arrow keys set facing, yellow arrow shows direction. `companiondebug off` to disable.");
                return true;
            }
            if (sub.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                _companionDebugMode = false;
                // Cleared here so that a facing forced during debugging does not outlast debug
                // mode.
                _companionDirOverride = -1;
                _chatManager.AddSystemMessage("Companion debug mode OFF.");
                return true;
            }
            _chatManager.AddSystemMessage("Usage: companiondebug <on|off>");
            return true;
        }
    }
}
