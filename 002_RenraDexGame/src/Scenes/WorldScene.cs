using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core.Chat;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Game.AI;
using RenraDex.Game.Audio;
using RenraDex.Game.Audio.TTS;
using RenraDex.Game.Combat;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;
using RenraDex.Game.MapEditor;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Core.Modern;
using RenraDex.Game.Rendering.IndependentWorld3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Movement;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Connection;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using System.Text.Json.Nodes;

namespace RenraDex.Game.Scenes
{
    /// <summary>
    /// Main game world scene - the running game.
    /// </summary>
    public partial class WorldScene : Scene
    {
        private AppearanceEditorWindow _appearanceEditor;
        private bool _appearanceEditorOwnsInput;
        private uint _salonMap;
        private Action<byte[]> _pendingScreenshotCallback;
        private Dictionary<System.Reflection.FieldInfo, object> _clothOptionsOriginalFields;
        private byte[] _clothOptionsOriginalConfig;
        private bool _clothOptionsConfigExisted;
        private bool _clothOptionsArmed;
        private bool _clothOptionsDone;
        private bool _clothOptionsPrepared;
        private bool _clothOptionsRestored;
        private string _clothOptionsRuntime;
        private string _clothOptionsConfigPath;
        private string _clothOptionsOutput;
        private string _clothOptionsError;
        private JsonElement _clothOptionsBaselinePreferences;
        private OptionsWindow _clothOptionsWindow;
        private SpriteBatch _clothOptionsBatch;
        private Texture2D _clothOptionsPixel;
        private int _clothOptionsPhase;
        private int _clothOptionsStableUpdates;
        private int _clothOptionsWheel;
        private CompanionLoadProbeSamples _companionLoadSamples;
        private long _companionLoadFirstTimestamp;
        private long _companionLoadPreviousTimestamp;
        private float _motionTime;
        private float _motionPacketAt;
        private float _motionCaptureAt;
        private int _motionStep;
        private int _motionFrame;
        private Microsoft.Xna.Framework.Color[] _motionPixels;
        private Texture2D _motionCaptureTexture;
        private bool _companionPerformanceForceLod0;
        private long _companionPerfStageStarted;
        /// <summary>
        /// With 45 warmup frames followed by 180 sampled frames, at 60 fps that is about 0.75 s of
        /// warmup and 3 s of sampling.
        /// </summary>
        private const int CompanionPerfWarmupFrames = 45;
        private const int CompanionPerfSampleFrames = 180;
        private CompanionGpuDiagnostics _companionPerfGpuCountersStart;
        private int _companionPerfStage;
        private int _companionPerfFrame;
        private long _companionPerfPreviousTimestamp;
        private long _companionPerfAllocatedStart;
        private long _companionPerfGpuDrawStart;
        private long _companionPerfGpuVertexStart;
        private CompanionStatusWindow _companionStatus;
        private bool _companionStatusOwnsInput;
        private uint _companionStatusMap;

        private NetworkManager _networkManager;
        private WorldState _worldState;
        private Camera _camera;
        private Inventory _inventory;
        private Texture2D _grassTexture1;
        private Texture2D _grassTexture2;
        private Texture2D _playerSprite;

        // Smith wall "ink canvas" overlay (lower wall region match pixels)
        private const int SmithTileSize = 256;
        /// <summary>
        /// Four columns by three rows of 256-pixel tiles give a 1024 × 768 canvas.
        /// </summary>
        private const int SmithColumns = 4;
        private const int SmithRows = 3;
        private CharacterModelManager _characterModelManager;
        private SimulatedNpcSystem _simulatedNpcSystem;
        private CompanionBillboardSystem _companionSystem;
        private int _companionModelOverride = 0;
        private bool _companionDebugMode = false;
        private SpriteBatch _billboardSpriteBatch;
        private SpriteBatch _shadowSpriteBatch;
        private EffectManager _effectManager;
        private bool _loggedMcmDiagnostics = false;

        // Tile and sprite dimensions
        private const int IsoTileWidth = 64;
        private const int IsoTileHeight = 32;
        private const int TileWidth = 64;
        private const int TileHeight = 32;
        private const int PlayerSpriteSize = 48;
        private const int GridRadius = 30;

        // Animation browser mode - for testing all monster animations
        private bool _animationBrowserMode = false;
        private int _currentAnimationIndex = 0;

        // Bone Browser - for debugging bone structure at runtime (B key)
        private bool _boneBrowserMode = false;
        private BoneBrowserWindow _boneBrowserWindow;

        private KeyboardState _previousKeyState;
        private MouseState _previousMouseState;
        private double _moveCooldown = 0;
        private const float MoveCooldownTime = 0.15f;
        private uint? _targetUID = null;
        private float _attackCooldown = 0;
        private const float AttackCooldownTime = 1.0f;
        private const float CycloneAttackCooldownTime = 0.3f; // Faster during Cyclone for rapid hits
        private const float XpAuraRetriggerInterval = 1.2f; // How often to re-trigger the XP aura wave (seconds)
        private const float CycloneTrailDropInterval = 0.05f; // How often to spawn a trail particle (~20/sec)
        private uint _pendingAttackTargetUid = 0;
        private bool _pendingAttackIsMagic = false;

        // Attack ranges
        private const int MeleeAttackRange = 1; // Melee weapons: adjacent tile only
        private const int BowAttackRange = 8;    // Bow attacks: can attack from 8 tiles away

        // Reconnection support
        private volatile bool _disconnectDetected = false;
        private bool _reconnecting = false;
        private bool _awaitingReconnectHero = false;
        private bool _awaitingReconnectSpells = false;
        private ushort _reconnectSelectedSpellId = 0;
        private int _reconnectAttempt = 0;
        private const int MaxReconnectAttempts = 6;
        private const int SameServerAttempts = 3;
        private const float ReconnectDelay = 2.0f;
        private float _reconnectTimer = 0;
        private Task<ReconnectionResult> _reconnectTask;
        private System.Threading.CancellationTokenSource _reconnectCts;
        private bool _reconnectFailed = false;

        // Skill management for combat
        private SkillManager _skillManager;
        /// <summary>
        /// Kept apart from the active spell id because ChainBolt swaps that value while it runs.
        /// </summary>
        private ushort? _spellBeforeChainBolt; // Tracked separately to survive ChainBolt's _activeSpellId swap

        // Combat manager for proper auto-attack system (like kCo - new packet)
        private CombatManager _combatManager;

        // Damage display overlays
        private DamageDisplay _damageDisplay;

        // Chat bubble display manager (heads over entities)
        private ChatBubbleDisplay _chatBubbleDisplay;

        // Resolves cached avatar face icons.
        private PlayerFaceAtlas _playerFaceAtlas;
        private FacePickerWindow _facePickerWindow;
        
        // Skill box displayed at screen upper-right corner
        private SkillBox _skillBox;
        
        // Skill slot for F1 double-click (bottom left)
        private SkillSlot _skillSlot;
        private SkillIconLoader _sharedSkillIconLoader;

        // Revive button for skills with State.Revive (resurrection)
        private ReviveButton _reviveButton;

        // Rendering and visual effects
        private DustParticleSystem _dustParticleSystem;
        private FootprintSystem _footprintSystem;
        private CombatEffectSystem _combatEffectSystem;
        private MonsterAttackIndicatorSystem _monsterAttackIndicatorSystem;
        private TeleportEffectSystem _teleportEffectSystem;
        private WeaponTrailSystem _weaponTrailSystem;
        private Rendering.TeleportTransitionController _teleportTransition;
        private PostProcessingManager _postProcessingManager;
        private ServerTTSService _serverTTSService;
        
        // Civilian chatter: transient EdgeTTS clips around all civilians sounding stressed
        // while the City Attack Event is active. Rebuilt in the exact same EdgeTTS voice
        // and prosody that the live-generated speech uses, so the crowd sits in the same
        // emotional register. See CivilianChatterSystem.cs for full details.
        private CivilianChatterSystem _civilianChatterSystem;

        private Rendering.WeatherSystem _weatherSystem;
        private WeatherZone _currentWeatherZone = null;
        private Rendering.CityIntroEffect _cityIntroEffect;
        private Rendering.ComposedCoverSystem _composedCoverSystem;

        // UI visibility toggle (F9)
        private bool _hideUI = false;

        // Weather overlay panel (same style as culling panel)
        private bool _showWeatherPanel = false;
        private bool _weatherPanelDragging = false;
        private int _weatherPanelDragOffsetX = 0;
        private int _weatherPanelDragOffsetY = 0;
        private const int WeatherPanelWidth = 180;
        private const int WeatherPanelTitleHeight = 24;
        private const int WeatherButtonHeight = 28;
        private const int WeatherButtonSpacing = 4;
        private const int WeatherPanelPadding = 8;
        private const int WeatherSliderHeight = 40;

        // Shadow overlay panel (same style as weather panel)
        private bool _showShadowPanel = false;
        private bool _shadowPanelDragging = false;
        private int _shadowPanelDragOffsetX = 0;
        private int _shadowPanelDragOffsetY = 0;
        private const int ShadowPanelWidth = 200;
        private const int ShadowPanelTitleHeight = 24;
        private const int ShadowSliderHeight = 40;
        private const int ShadowPanelPadding = 8;

        // Mesh Viewer panel state
        private bool _showMeshViewer = false;
        private bool _meshViewerDragging = false;
        private int _meshViewerDragOffsetX = 0;
        private int _meshViewerDragOffsetY = 0;
        private const int MeshViewerWidth = 400;
        private const int MeshViewerTitleHeight = 28;
        private const int MeshViewerPadding = 8;
        private const int MeshViewerItemHeight = 20;
        private const int MeshViewerVisibleItems = 16;
        private const int MeshViewerPreviewSize = 280;
        private const int MeshViewerFilterHeight = 26;

        // Modern animation browser
        private ModernAnimationBrowser _modernAnimBrowser;

        // Teleport state
        private float _teleportCooldown;
        private float _teleportDebugTimer;
        private bool _hasPendingTeleportPacket;
        private ushort _pendingTeleportPacketX;
        private ushort _pendingTeleportPacketY;

        // Entity shadow
        private Texture2D _shadowTexture;
        private const int ShadowWidth = 45;
        private const int ShadowHeight = 22;

        // Mesh Viewer data
        private List<KeyValuePair<int, string>> _meshViewerEntries = new List<KeyValuePair<int, string>>();
        private List<KeyValuePair<int, string>> _meshViewerFiltered = new List<KeyValuePair<int, string>>();
        private int _meshViewerScrollOffset = 0;
        private bool _meshViewerFilterFocused = false;
        private RenderTarget2D _meshViewerPreviewRT = null;
        private float _meshViewerRotation = 0f;
        private bool _meshViewerPreviewDisabled = false;
        private Rendering.LoadedModel _meshViewerCachedModel = null;
        private Texture2D _meshViewerCachedTexture = null;
        private ModernAppearanceSnapshot _statusPreviewSource;
        private ModernAppearanceSnapshot _statusPreviewAppearance;
        private ModernPlayerAppearanceRenderer _modernPlayers;
        private ModernPlayerCatalogPreparation _modernCatalogPreparation;
        private bool _modernAppearanceRequested;
        private bool _modernAppearanceNegotiated;
        private bool _modernUpdateChecked;
        private bool _modernGameplayValidated;
        private KeyboardState _modernAdmissionKeys;
        private MouseState _modernAdmissionMouse;
        private bool _modernRegistryExpected;
        private string _modernProtocolFailure;
        private uint _monsterHoverMapId;
        private uint _hoveredMonsterUid;

        // Monster mesh screenshot state machine
        private MonsterScreenshotState _monsterScreenshotState = MonsterScreenshotState.Idle;
        private List<int> _monsterMeshIds = null;
        private int _monsterScreenshotIndex = 0;
        private int _monsterScreenshotWaitFrames = 0;
        private const int MonsterScreenshotTimeout = 300;
        private RenderTarget2D _monsterScreenshotRT;
        private string _monsterScreenshotOutputDir;

        // Ctrl+WASD keyboard-step state.
        private ConquerAngle _keyboardStepDirection;
        private bool _keyboardStepRunning = false;

        // NPC mesh screenshot state machine (same pattern as Monster)
        private Rendering.NpcAssetDiscovery _npcAssetDiscovery;

        private NpcScreenshotState _npcScreenshotState = NpcScreenshotState.Idle;
        private List<int> _npcMeshIds = null;
        private int _npcScreenshotIndex = 0;
        private int _npcScreenshotWaitFrames = 0;
        private const int NpcScreenshotTimeout = 300;
        private const int RenderWidth = 3072;
        private const int RenderHeight = 3312;
        private RenderTarget2D _npcScreenshotRT;
        private string _npcScreenshotOutputDir;

        // Companion screenshot mode (8 directions × 3 actions)
        private bool _companionCaptureMode = false;
        private int _companionDirIndex = 0;
        private bool _lastCaptureWasCompanion = false;
        private ModelCatalogPreparation _modelCatalogPreparation;
        private Exception _modelCatalogPreparationError;
        private EffectManager _pendingEffectManager;
        private string _deferredLoadingFailure;
        private MagicCatalogPreparation _magicCatalogPreparation;
        private Exception _magicCatalogPreparationError;
        private bool _magicCatalogReady;
        private bool _worldCatalogsReady;
        private IUiSurface _weatherSurface;
        private IUiSurface _shadowSurface;
        private IUiSurface _meshSurface;
        private IUiSurface _fpsSurface;
        private Point _fpsUiOffset;
        private Task<PreparedInventoryUi> _inventoryUiPreparation;
        private System.Threading.CancellationTokenSource _inventoryUiCancellation;
        private bool _inventoryUiPrepared;

        // A/E devtool: shadow overlay diagnostics
        private int _shadowDiagCounter = 0;
        private int _shadowDiagDrawCount = 0;

        // Async fallback texture preparation (replaces blocking PrepareFallbackTexturesAsync)
        private FallbackTexturePreparation _fallbackTexturePreparation;
        private bool _fallbackTexturesComplete = false;
        private bool _fallbackTexturesDisposed = false;

        private bool _qualarexActionsInitialized;
        private bool _qualarexActionsComplete;
        private bool _qualarexActionsRestored;
        private bool _qualarexActionsCapturePending;
        private CompanionClothMode _qualarexActionsOriginalSetting;
        private Microsoft.Xna.Framework.Vector3 _qualarexActionsOriginalWind;
        private string _qualarexActionsFolder;
        private int _qualarexActionsShot;
        private int _qualarexActionsSkipFrames;
        private int _qualarexActionsMissingDraws;
        private int _qualarexActionsForeignLiveFrames;
        private int _qualarexActionsOwnLiveFrames;
        private double _qualarexActionsPhaseTime;
        private double _qualarexActionsWarmup;
        private double _qualarexActionsEntryDelta;
        private double _qualarexPoseToReadyMs;
        private int _qualarexLoadingFrames;
        private bool _qualarexBenchmarkStartApplied;
        private bool _qualarexFixedCapturePending;
        private bool _qualarexFixedCaptureApplied;
        private object _qualarexMotionEndSnapshot;
        private bool _qualarexReturnIdleProbe;
        /// <summary>
        /// 0.35 s of warmup comes first, then 3 s of measuring.
        /// </summary>
        private const double QualarexQaWarmupSeconds = 0.35;
        private const double QualarexQaMeasureSeconds = 3.0;
        private float _qualarexYawRadians;
        private bool _qualarexLastDrawWas3D;
        private long _qualarex3DDrawCount;
        private bool _qualarexAnimationResolved;
        private object _qualarexCaptureFirstSnapshot;
        private readonly bool _qualarexOffline;
        private bool _qualarexStartPending;
        private Player _qualarexLocalPreviewPlayer;
        private QualarexPreviewAnimation _qualarexSelectedAnimation;
        private KeyboardState _qualarexPreviousKeys;
        private float _qualarexCaptureWait;
        private int _qualarexCaptureIndex;
        private bool _qualarexCaptureStarted;
        private bool _qualarexCaptureFinished;
        private string _qualarexCaptureDirectory;

        // Cloth probe state
        private const double QualarexClothWarmupSeconds = 0.75;
        private ClothProbeStage _qualarexClothStage;
        private bool _qualarexClothInitialized;
        private bool _qualarexClothRestored;
        private CompanionClothMode _qualarexClothOriginalSetting;
        private Microsoft.Xna.Framework.Vector3 _qualarexClothOriginalWind;
        private Microsoft.Xna.Framework.Vector2 _qualarexClothOwnOrigin;
        private Microsoft.Xna.Framework.Vector2 _qualarexClothOtherOrigin;
        private int _qualarexClothMissingDraws;
        private int _qualarexClothOwnLiveFrames;
        private int _qualarexClothOtherLiveFrames;
        private int _qualarexClothTransitionFrames;
        private double _qualarexClothMotionSeconds;
        private double _qualarexClothMeasuredSeconds;
        private string _qualarexClothOutput;
        private JsonElement _qualarexClothStartOwn;
        private JsonElement _qualarexClothStartOther;

        // Probe modes
        private bool _maleProbe;
        private bool _finalCompanionsProbe;
        private bool _correctionProbe;
        private bool _motionProbe;
        private CompanionClothMode? _probeOriginalClothMode;
        private float _maleProbeSeconds;
        private float _maleProbeWait;
        private float _maleProbeWarmup;
        private Player[] _maleProbePlayers;
        private string _maleProbeDirectory;
        private Player _qualarexDefaultSecond;
        private float _qualarexDefaultSeconds;
        private bool _qualarexDefaultCaptured;
        private bool _qualarexDefaultCaptureSnapshotsOnDraw;
        private uint? _qualarexDefaultRemovedUid;
        private object[] _qualarexDefaultCapturedSnapshots;
        private string _qualarexDefaultCapturePath;
        private bool _preparedMapSetupPending;
        private int _preparedMapSetupId;

        private bool _cameraInitialized = false;

        // Floor item rendering state
        private uint _floorLootRenderMap;
        private bool _inspectFloorLoot;
        private uint _floorLootLabelsMap;
        private long _lastFloorLootSound;
        private long _floorLootSoundWindow;
        private int _floorLootSoundsInWindow;

        // Measured map rendering
        private IndependentPalaceMeasuredRenderer _measuredMap;
        private IndependentPalaceGameplayProjection _measuredProjection;
        private Task<IndependentPalaceGameplayProjection> _measuredSurfaceLoad;
        private System.Threading.CancellationTokenSource _measuredSurfaceCancellation;
        private IndependentPalaceMeasuredShaderPreparation _measuredShaderPreparation;
        private bool _independentPalaceLocal;
        private bool _independentPalaceAppearanceInjected;
        private KeyboardState _independentPalaceKeys;

        // UI input ownership
        private bool _cancelledUiPointerAwaitingRelease;
        private IUiSurface _uiInputModalOwner;
        private const float FatalStrikeDashDuration = 0.5f;

        // Curtain effect state
        private Texture2D _curtainDragon;
        private LoginDragonShine _curtainDragonShine;
        private Texture2D _curtainBarTop;
        private Texture2D _curtainBarBottom;
        private Texture2D _curtainBarShine;
        private float _curtainProgress = 0f; // 0 = closed, 1 = open
        private bool _curtainOpening = false;
        private bool _curtainActive = false;
        private bool _measuredMapFailed;
        private bool _measuredFirstRegionLogged;
        /// <summary>
        /// Progress moves from 0 to 1 over 2 s, which is 0.5 per second.
        /// </summary>
        private const float CurtainAnimationDuration = 2f; // seconds
        private float _curtainEyeFlickerTimer = 0f;

        // Curtain opening particle state (spho.data)
        private float _curtainParticleSpawnTimer = 0f;
        private const float CurtainParticleSpawnInterval = 0.02f; // ~50/sec like Guild War Start
        private int _curtainSettlingFrames = 0;
        /// <summary>
        /// Waits three frames before the curtain is treated as settled.
        /// </summary>
        private const int CurtainSettlingFrameCount = 3;

        // NPC preload state - wait for NPC sprites after teleport
        private bool _npcPreloadRequested = false;
        private float _npcPreloadTimeout = 0f;
        /// <summary>
        /// Gives up waiting for NPC sprites after 15 s, so a missing sprite cannot block the
        /// arrival forever.
        /// </summary>
        private const float NpcPreloadTimeoutSeconds = 15f;
        private const float MeshListWaitSeconds = 0.5f;
        private bool _waitingForNpcPreloadAfterTeleport = false;
        private (uint mapId, ushort x, ushort y)? _pendingServerTeleport = null;

        // Deferred loading state
        private bool _minimapNeedsGeneration;
        private string _currentLoadingTip;
        private string _pendingCityIntroName;
        private List<ushort> _earlyNpcMeshList;
        private int _deferredLoadingStage;
        private bool _deferredLoadingComplete;
        /// <summary>
        /// Deferred loading is split into 12 stages; the stage counter moves through them.
        /// </summary>
        private const int TotalLoadingStages = 12;

        // Chat system
        private ChatManager _chatManager;

        // Bottom HUD (HP/MP bars + social buttons)
        private BottomHud _bottomHud;

        // Dialog system (NPC, chat, confirm)
        private DialogSystem _dialogSystem;

        // Voice chat system (Discord-based proximity voice)
        private VoiceChatManager _voiceChatManager;
        private VoiceChatUI _voiceChatUI;

        // Dynamic monster voice resolver. This only owns the runtime connection
        // from a monster's known race index to its local voice animation/picker.
        private MonsterVoiceSystem _monsterVoice;

        private bool _suppressClickToMoveUntilRelease;

        // Status window (blue panel on player click)
        private StatusWindow _statusWindow;

        // Inventory and warehouse windows
        private InventoryWindow _inventoryWindow;
        private CraftingWindow _craftingWindow;
        private RecipeBookPanel _recipeBookPanel;
        private RecipeTrackerOverlay _recipeTrackerOverlay;
        private const ushort MaterialBankerMesh = 4266;
        private const uint MaterialBankerNpcUid = 8320;
        /// <summary>
        /// The banker counts as available only within 15 tiles.
        /// </summary>
        private const float MaterialBankerProximityTiles = 15f;
        private bool _bankAvailableLastFrame = false;
        private bool _bankAutoFetchSent = false;
        // NPC 8326 (id 2134393422) is the legacy "Material Peddler" facade that sits
        // next to the Material Banker. They're 8 cells apart; the legacy build's
        // NpcManager.PickNpc iterates a sorted Dictionary<dwUID, Npc> so NPC 8320 (Banker)
        // is always found first within range. We pick instead by "take the closest NPC",
        // which previously let the peddler win the click race when the player was at the
        // peddler's tile. These bookkeeping fields force a banker fallback when the most
        // recent batch matched a peddler entry — the banker DIALOG_CONTENT arrives a tick
        // or two later and we close the peddler dialog the moment it lands.
        private bool _matBankBatchPendingFinish = false;
        private LockWindow _lockWindow;
        private ProceduralPanelInspector _proceduralInspector;
        private CookingWindow _cookingWindow;

        // Prosperity rewards
        private OfflineRewardsWindow _offlineRewardsWindow;
        private DailyRewardsWindow _dailyRewardsWindow;
        private StreakLeaderboardWindow _streakLeaderboardWindow;
        private QuestsWindow _questsWindow;
        private ClaimRewardOverlay _claimRewardOverlay;
        private ComposeWindow _composeWindow;

        // Trade window (opened when another player accepts trade request)
        private TradeWindow _tradeWindow;
        private bool _tradeSelectMode = false;  // True when player is selecting another player to trade with
        private uint _tradePartnerUID = 0;      // UID of player we're trading with (set when Trade packet arrives)
        private ConfirmationDialog _tradeConfirmDialog;  // Confirm dialog for trade (works from both UIs)

        // Warehouse window
        private WarehouseWindow _warehouseWindow;
        private MaterialBankerWindow _materialBankerWindow;
        private ShopWindow _shopWindow;
        private OptionsWindow _optionsWindow;
        private BugReportWindow _bugReportWindow;

        // Vendor stall system
        private VendorSetupWindow _vendorSetupWindow;
        private VendorBrowseWindow _vendorBrowseWindow;
        private WeaponBrowserWindow _weaponBrowserWindow;
        private AppearanceBrowserWindow _appearanceBrowserWindow;
        private bool _isVending = false;                       // True when player is running a market stall
        private uint _vendorNpcUID = 0;                       // UID of the active vendor NPC entity
        private bool _vendorAwaitingItemSelection = false;     // True while player navigates inventory to pick an item
        private bool _pendingVendorStart = false;              // Start vending once movement to NPC completes
        private bool _vendorWalkStarted = false;               // True once player has moved away from NPC (>2 tiles)
        private ConfirmationDialog _vendorConfirmDialog;       // "Close vendor/stall?" confirmation dialog
        private bool _quitVendingHovered = false;              // Hover state for the inline X quit button
        private bool _quitVendingPressHeld = false;            // True until the press that quit vending is released

        private long _warehouseSilverBalance = 0;  // Silver balance shown in warehouse window

        // Amount input dialog (for buying items from shop)
        private AmountInputDialog _activeAmountDialog;

        // Silver/Material exchange dialog
        private SilverChoiceDialog _silverChoiceDialog;

        // Survival UI - animated orbs for HP, MP, EXP at bottom of screen
        private SurvivalUI _survivalUI;

        // Monster Locator window
        private MonsterLocatorWindow _monsterLocatorWindow;

        // Magnifier button (toggle inspect mode) and overlay window
        private MagnifierButton _magnifierButton;
        private InspectEquipWindow _inspectEquipWindow;
        private ItemForgeLogWindow _forgeLogWindow;          // Dye Master forge log
        private bool _inspectMode = false;

        // Material Gained Log overlay (top-left)
        private MaterialLogOverlay _materialLogOverlay;

        // Woodcutting state
        private bool _isWoodcutting = false;
        private float _woodcuttingProgress = 0f;
        private const float WoodcuttingDuration = 5.0f; // 5 seconds to cut
        private int _woodcuttingTreeX = 0;
        private int _woodcuttingTreeY = 0;
        private bool _woodcuttingIsAnimated = false;  // True if Treetile instance animation, false if pure minimap detection
        private bool _isMovingToTree = false;  // True while walking toward a tree selected by in-world object click
        private const uint WoodLogsItemId = 4009000;

        // Collect Water state
        private bool _isCollectingWater = false;
        private float _waterCollectionProgress = 0f;
        private const float WaterCollectionDuration = 3.0f;  // 3 seconds
        private const uint MurkyWaterItemId = 4009001;
        // Spine animation system for interactive WildAnimation objects
        private SpineAnimationSystem _spineAnimationSystem;
        private bool _spineAnimationLoaded = false;

        // MessageBox UI for NPC announcements
        private MessageBoxUI _messageBoxUI;

        // Screen notification toast (timed, center-screen notifications from proximity quests)
        private ScreenNotification _screenNotification;

        // Effect Tester UI for trying out remodeled spi animations
        private EffectTesterUI _effectTesterUI;

        // Universal Effect Editor UI for browsing and triggering all game effects
        private EffectEditorUI _effectEditorUI;

        // GM Command Window (CTRL+F10)
        private GmCommandWindow _gmCommandWindow;

        // Map editor overlay for wall alignment + building placement workflows.
        private MapEditorModule _mapEditorModule;

        // Minimap
        private Minimap _minimap;

        // FPS counter
        private int _fpsFrameCount = 0;
        private float _fpsTimer = 0f;
        private int _displayFps = 0;

        // Day cycle clock (top-right corner)
        private DayCycleClock _dayCycleClock;

        // Travel confirmation dialog
        private ConfirmationDialog _travelConfirmDialog;
        private bool _pendingVoiceChatConsentPrompt;
        private ConfirmationDialog _voiceChatConsentDialog;
        private int _pendingTravelX;
        private int _pendingTravelY;

        // Flag to ignore movement updates while executing a jump-walk path
        private bool _isExecutingJumpPath = false;

        // Map rendering
        private MapLoader _mapLoader;
        private MapRenderer _mapRenderer;
        private MapSoundController _mapSoundController;
        private MovementController _movementController;
        private (int x, int y)? _queuedMoveTarget;
        private (int x, int y)? _queuedJumpTarget;

        // Pickup state
        private uint _pendingPickupItemUID = 0;
        private bool _isPickingUpItem = false;
        private ItemIconLoader _floorItemIconLoader;

        // Bitmap font manager for game text rendering
        private BitmapFontManager _bitmapFontManager;

        // Buffered WASD direction for continuous movement.
        // Stores the direction from a WASD key press so that when the current move
        // completes, we immediately chain into the next move in the same direction
        // without calling BeginMove() (which conflicts with InterruptMovement in
        // OnMovementComplete).
        private ConquerAngle? _bufferedWasdDirection;
        // Tracks whether the active WASD input is shift-held while local movement is still
        // using the slow RoleWalk step. A shift awakening against the server timer bumps
        // the local cadence to RoleRun instead of leaving melee on the walk endpoint.
        private bool _bufferedWasdRunning;

        // Footstep state
        private float _footstepDistanceAccumulator = 0f;
        private float _lastFootstepVisualX = 0f;
        private float _lastFootstepVisualY = 0f;
        /// <summary>
        /// A footstep needs at least one tile of visual travel and 150 ms since the last one; both
        /// limits apply together.
        /// </summary>
        private const float FootstepDistanceThreshold = 1.0f;
        private const float FootstepMinIntervalMs = 150f;

        // NPC interaction state
        private uint _currentNpcUID = 0;
        private ushort _currentNpcMesh = 0;

        // Civilian interaction - hover glow + right-click menu
        // Glow on hover; right-click opens context menu for Talk/Look At.
        private Player _hoveredCivilian = null;
        private CivilianContextMenu _civilianContextMenu;
        private CompanionContextMenu _companionContextMenu;
        private bool _civilianMenuConsumedClick = false;

        // Per-civilian query cooldown — prevents spamming the same civilian
        private const double CivilianQueryCooldownMs = 500;

        // Companion chat sidecar client - injectable for message relay
        private CompanionChatService _worldChatService = null;
        private CompanionChatService _aiPrefetchService = null;

        // Load profiling
        private Stopwatch _loadTimer;
        private long _loadStartMs;

        // Inventory UI initialization — generator yields between phases so
        // OnEnter can return immediately and let the game render a loading screen.
        private IEnumerator<int> _inventoryUiInitialization;

        // Jump arc tuning
        private const float JumpMinDuration = 0.6f;
        private const float JumpMaxDuration = 1.1f;
        private const float JumpMinDistance = 1f;
        private const float JumpMaxDistance = 20f;
        private const float JumpMinHeight = 3f;
        private const float JumpMaxHeight = 12f;

        // Center-screen message timers
        private float _centerBroadcastTimer;
        private const float CenterBroadcastDuration = 6f;
        private float _centerTopTimer;
        private const float CenterTopDuration = 6f;
        private int _frameCount;

        // NPC hit box
        private const float NpcHitWidth = 100f;
        private const float NpcHitHeight = 180f;

        // Per-frame camera cache
        private float _cachedOrthoWidth;
        private float _cachedOrthoHeight;
        private Microsoft.Xna.Framework.Vector3 _cachedCameraPosition;
        private Microsoft.Xna.Framework.Vector3 _cachedCameraTarget;
        private bool _cameraMatricesCachedThisFrame;
        private float _lastNameCacheRenderScale;
        /// <summary>
        /// Tracks whether the billboard sprite batch is between Begin and End, since a second Begin
        /// on an open batch throws.
        /// </summary>
        private bool _billboardBatchOpen;
        private MouseState _cachedBillboardMouseState;
                        
        // Player initialization tracking
        private bool _playerInitialized = false;
        
        // Inventory position
        private bool _showInventory = false;
        /// <summary>
        /// Eight columns by five rows of 40-pixel slots give a 320 × 200 pixel grid, plus a
        /// 24-pixel title bar.
        /// </summary>
        private const int InventorySlotSize = 40;
        private const int InventoryColumns = 8;
        private const int InventoryRows = 5;
        private int _inventoryX = 0;
        private int _inventoryY = 0;
        private bool _inventoryPositionInitialized = false;
        private bool _inventoryDragging = false;
        private int _inventoryDragOffsetX = 0;
        private int _inventoryDragOffsetY = 0;
        private const int InventoryTitleBarHeight = 24;
        
        // Game tick (5 seconds) - disabled, server doesn't send tick responses correctly
        private float _tickTimer = 0f;
        private const float TickInterval = 5f;
        /// <summary>
        /// A const false, so the tick code guarded by it is never reached at runtime.
        /// </summary>
        private const bool EnableTick = false;  // DISABLED: server sends wrong SubCmd for tick response
        
        /// <summary>
        /// Runs every frame so the editor can close itself as soon as its preconditions stop
        /// holding.
        /// </summary>
        private void UpdateAppearanceEditor(GameTime gameTime)
        {
            // Recomputed on every call, so the flag clears on the next update once the window is
            // hidden by any path, including its own close.
            _appearanceEditorOwnsInput = _appearanceEditor?.IsVisible == true;
            // When the window is hidden, nothing below runs and no input is read here.
            if (!_appearanceEditorOwnsInput) return;
            // Close if player left the salon, walked away from the stylist or networking dropped.
            if (_worldState.CurrentMapID != _salonMap || !_networkManager.IsConnected
                || !IsNearStylist())
            {
                // After a forced close the ownership flag keeps this frame's true value until the
                // next call recomputes it.
                _appearanceEditor.Close();
                return;
            }
            // Input is only fed while the game window is active, so keys and clicks aimed at
            // another application never reach the editor.
            if (Game.IsActive)
                _appearanceEditor.Update(gameTime, Mouse.GetState(), Keyboard.GetState(), _worldState.LocalPlayer);
        }

        /// <summary>
        /// Returns true when the click is handled here, including the "move closer" notice. Returns
        /// false so the caller falls back to the generic NPC dialog.
        /// </summary>
        private bool TryOpenAppearanceEditor(uint npcUid, ushort mesh)
        {
            // Only the local player's modern appearance (protocol-5 talk) and
            // only at the Imperial Stylist; anything else falls through to the
            // generic legacy NPC dialog.
            if (npcUid != 10002u || _modernPlayers == null) return false;
            // The editor edits only the local player, so there is nothing to open without one.
            var local = _worldState.LocalPlayer;
            if (local == null) return false;
            // Without a stored modern appearance for the local player there is nothing to edit, so
            // the legacy dialog takes over.
            var appearance = _modernAppearances.Get(local.UID);
            if (appearance == null) return false;

            // The server verifies proximity and is authoritative; this gate is a
            // client-side safety net so the window can't be opened from afar.
            if (!IsNearStylist())
            {
                // This returns true so the legacy dialog does not open as well. Click-to-move is
                // held until the button is released so the same click does not start a walk.
                _screenNotification?.Show("Move closer to the stylist to change your appearance.");
                _suppressClickToMoveUntilRelease = true;
                return true;
            }

            // The window is created once and reused on later visits. The callback reads
            // _currentNpcMesh when the hair is chosen, not when the window is built. The hair
            // value goes out as invariant-culture text so the message does not depend on the
            // user's locale.
            _appearanceEditor ??= new AppearanceEditorWindow(Game.GraphicsDevice, Game.Theme, hair =>
                SendNpcInteraction(10002u, _currentNpcMesh, NpcInteractStep.Finish, 0, 0,
                    hair.ToString(CultureInfo.InvariantCulture)));
            // If Open fails, nothing has been cleared or claimed yet, so the caller's fallback
            // sees the world state unchanged.
            if (!_appearanceEditor.Open(local, appearance, _modernPlayers)) return false;

            // Clear stale click/combat/NPC intent so nothing continues behind the window.
            _movementController?.ClearPath();
            _movementController?.ClearQueuedJump();
            _jumpPathQueue.Clear();
            _isExecutingJumpPath = false;
            _queuedMoveTarget = null;
            _pendingAttackTargetUid = 0;
            _combatManager.ClearTarget();
            _combatManager.SetAutoAttack(false);
            // The NPC fields are set so the Finish interaction sent by the callback names this
            // NPC.
            _currentNpcUID = npcUid;
            _currentNpcMesh = mesh;
            // UpdateAppearanceEditor compares against this map and closes the editor once the
            // player leaves it.
            _salonMap = _worldState.CurrentMapID;
            // Closes any open NPC dialog so it cannot take input alongside the editor.
            _dialogSystem.Close();
            // Claimed here as well as in UpdateAppearanceEditor so input is owned from this frame
            // on, not from the next update.
            _appearanceEditorOwnsInput = true;
            // The HUD chat edit owns the keyboard while focused; the window's
            // name field must not have to compete with it for input.
            _bottomHud.HideChat = true;
            // Stops the click that opened the window from also starting a walk.
            _suppressClickToMoveUntilRelease = true;
            return true;
        }
    }
}
