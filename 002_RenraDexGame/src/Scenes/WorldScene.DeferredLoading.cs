/*
 * Brings the world scene up in numbered stages, alongside the HUD button and PK-mode handlers, the
 * claim-reward animation and several content loaders. ProcessDeferredLoading is meant to be called
 * repeatedly, and each call runs at most one stage. A stage that is still waiting on background
 * work returns without advancing, so the same stage runs again on the next call. Later stages rely
 * on objects built by earlier ones, for example the dialog system taking the model manager from
 * stage 1 and the minimap menu reaching the GM window from stage 2, so the stage order matters.
 * After the default case sets _deferredLoadingComplete, every later call returns at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Movement;
using RenraDex.Core.Maps;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using RenraDex.Game.Audio;
using RenraDex.Game.Audio.TTS;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Core.Chat;
using RenraDex.Core.Network.Packets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Scenes;

namespace RenraDex.Game.Scenes
{
    /// <summary>
    /// World scene - displays the game world with the local player.
    /// </summary>
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Deferred loading for WorldScene initialization
        /// </summary>
        private void ProcessDeferredLoading()
        {
            // If every stage has already finished, bail out immediately.
            if (_deferredLoadingComplete) return;
            // Stop if an earlier stage already failed.
            if (_deferredLoadingFailure != null) return;

            // Start the load timer on the first call
            if (_loadTimer == null)
            {
                // The stopwatch is created once and shared by all calls, so the "total" logged
                // below is the wall time since the first call, including any time spent between
                // calls.
                _loadTimer = System.Diagnostics.Stopwatch.StartNew();
            }

            // Taken at the start of the call that finishes a stage, so the logged stage duration
            // covers only that last call and not the earlier calls that returned while waiting.
            long stageStartTime = _loadTimer.ElapsedMilliseconds;
            switch (_deferredLoadingStage)
            {
                // AdvanceFallbackTextures reports false while work remains, and the return skips
                // the stage increment, so stage 0 repeats until it reports true.
                case 0: if (!AdvanceFallbackTextures()) return; LogFile.Write("[WorldScene] Deferred stage 0: Textures loaded"); break;
                case 1: // ── Animation systems (slow) ──
                    // Waits only while a preparation object exists and is unfinished. When it is
                    // null the stage goes ahead, and the TakeResult line below then throws "was
                    // not started", which lands in the catch.
                    if (_modelCatalogPreparation != null && !_modelCatalogPreparation.IsCompleted)
                        return;
                    // The manager is created before the try, so it stays non-null even when
                    // initialization fails; only _useMcmModels records the failure.
                    _characterModelManager = new CharacterModelManager(Game.GraphicsDevice);
                    // Capture cells at the player model zoom
                    _characterModelManager.BillboardCaptureScale = _playerModelZoom;
                    // Register the local player UID with the model manager.
                    if (_worldState.LocalPlayer != null)
                    {
                        _characterModelManager.SetLocalPlayerUid(_worldState.LocalPlayer.UID);
                    }
                    try
                    {
                        // A failure captured during background preparation is thrown here so it
                        // follows the same catch path as a failed Initialize call.
                        if (_modelCatalogPreparationError != null)
                            throw _modelCatalogPreparationError;

                        // TakeResult hands over the prepared catalog. A null preparation turns
                        // into an exception through the ?? operator.
                        var prepared = _modelCatalogPreparation?.TakeResult()
                            ?? throw new InvalidOperationException("Model catalog preparation was not started.");
                        _characterModelManager.Initialize(prepared);
                        // Initialize signals failure through IsInitialized and LastError instead
                        // of throwing, so that state is converted into an exception here to reach
                        // the shared catch.
                        if (!_characterModelManager.IsInitialized)
                            throw new InvalidOperationException(
                                _characterModelManager.LastError ?? "Model catalog initialization failed.");
                        // These two calls run only after a successful initialization; any
                        // exception above skips them and GPU skinning as well.
                        _characterModelManager.EnableLocalQualarex3D();
                        _characterModelManager.EnableMaleCompanions();
                        // Initialize GPU skinning for single-model performance
                        if (_characterModelManager.InitializeGpuSkinning(Game.Content))
                        {
                            LogFile.Write("[WorldScene] GPU skinning enabled");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failure does not stop loading. The stage still completes and advances,
                        // with MCM models switched off.
                        LogFile.Error("CharacterModelManager init failed: " + ex.Message);
                        _useMcmModels = false;
                    }
                    finally
                    {
                        // Runs on both the success and failure paths, so the preparation is
                        // released and the wait at the top of this stage can never block again.
                        _modelCatalogPreparation?.Dispose();
                        _modelCatalogPreparation = null;
                    }

                    // Construct SimulatedNpcSystem BEFORE the early-NPC mesh
                    // flush below, so the flush targets the simulated system.
                    _simulatedNpcSystem = new SimulatedNpcSystem();
                    // Built after the model manager step but before the early-mesh flush, so the
                    // flush below can reach this system.
                    _simulatedNpcSystem.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    // Load Spine shadow shader for cast shadows
                    _simulatedNpcSystem.LoadShadowShader(Game.Content);

                    // Initialize companion billboard system
                    try
                    {
                        var companionModelsPath = Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            Game.Content.RootDirectory,
                            "models", "simulated", "companions");
                        // If construction throws, _companionSystem is left null, so any later user
                        // of it has to tolerate null.
                        _companionSystem = new CompanionBillboardSystem();
                    }
                    catch (Exception ex)
                    {
                        LogFile.Error("CompanionBillboardSystem init failed: " + ex.Message);
                        _companionSystem = null;
                    }

                    // Two separate sprite batches are created on the same graphics device, one for
                    // billboards and one for shadows.
                    _billboardSpriteBatch = new SpriteBatch(Game.GraphicsDevice);
                    _shadowSpriteBatch = new SpriteBatch(Game.GraphicsDevice);

                    // If packets arrived while _characterModelManager was null,
                    // flush the deferred list now that the manager is ready.
                    if (_earlyNpcMeshList != null && _earlyNpcMeshList.Count > 0)
                    {
                        LogFile.Write($"[WorldScene] Flushing early NPC mesh list: {_earlyNpcMeshList.Count} meshes");
                        // The list is nulled after the flush so the same meshes are never flushed
                        // twice.
                        FlushNpcMeshPreload(_earlyNpcMeshList);
                        _earlyNpcMeshList = null;
                    }

                    LogFile.Write("[WorldScene] Deferred stage 1: CharacterModelManager");
                    break;
                case 2:
                    // Effect and HUD loading advance together; the stage
                    // stays pending until both complete.
                    bool effectReady = AdvanceEffectInitialization();
                    // Both advance calls run on every pass before the check, so effect and HUD
                    // loading progress together instead of the HUD waiting for effects to finish.
                    bool hudReady = _bottomHud!.AdvanceInitialization();
                    if (!effectReady || !hudReady) return;

                    // When no effect manager exists, the tester, the editor and the GM window are
                    // never built. Later code such as the minimap's GM toggle reaches them through
                    // null-conditional calls.
                    if (_effectManager != null)
                    {
                        // The UID is read through a lambda each time it is needed, and it falls
                        // back to 0 while there is no local player.
                        _effectTesterUI = new EffectTesterUI(_effectManager, () => _worldState.LocalPlayer?.UID ?? 0, Game.GraphicsDevice);
                        _effectTesterUI.Initialize();

                        // Effect editor
                        _effectEditorUI = new EffectEditorUI(_effectManager, () => _worldState.LocalPlayer?.UID ?? 0, Game.GraphicsDevice);
                        _effectEditorUI.Initialize();

                        // GM Command window
                        _gmCommandWindow = new GmCommandWindow(Game.GraphicsDevice, _chatManager, Game.Theme);
                        _gmCommandWindow.OnCaptureNpcBillboards = StartNpcScreenshotMode;
                        _gmCommandWindow.OnCaptureCompanions = StartCompanionCaptureMode;
                        _gmCommandWindow.OnOpenEffectEditor = () => _effectEditorUI?.Show();
                        // Wire monster list from config for autocomplete
                        _gmCommandWindow.MonsterListProvider = () => _characterModelManager?.ResourceManager?.ConfigManager?.MonsterConfig?.MonstersByTypeId;
                        // Wire moderator access lookup
                        _gmCommandWindow.AccessProvider = () => IsLocalPlayerModerator();
                        // Server features require AccountPermission >= 2
                        _gmCommandWindow.ServerFeaturesProvider = () => (_worldState.LocalPlayer?.AccountPermission ?? 0) >= 2;
                        _gmCommandWindow.NpcListProvider = () => _characterModelManager?.ResourceManager?.ConfigManager?.NpcConfig?.NpcTypes;
                        _gmCommandWindow.HairListProvider = () => CharacterModelManager.HairRemap.Keys;
                        // Companions are filtered out, so only the names of non-companion players
                        // are offered.
                        _gmCommandWindow.PlayerListProvider = () => _worldState.Players.Where(p => !p.IsCompanion).Select(p => p.Name);
                        // Returns a (map id, x, y) tuple, with each part defaulting to 0 when
                        // there is no local player.
                        _gmCommandWindow.PositionProvider = () => (
                            (int)(_worldState.LocalPlayer?.MapID ?? 0),
                            _worldState.LocalPlayer?.SpriteX ?? 0,
                            _worldState.LocalPlayer?.SpriteY ?? 0);
                        // Resolve item icons by item id
                        _gmCommandWindow.ItemIconProvider = (uint id) => _inventoryWindow?.IconLoader?.GetIcon(id) as Texture2D;
                        // Resolve spell icons by spell id
                        _gmCommandWindow.SpellIconProvider = (ushort id) => _sharedSkillIconLoader?.GetIcon(id) as Texture2D;

                        _gmCommandWindow.Initialize();
                    }

                    // Hook up HUD button handlers
                    _bottomHud.OnButtonClicked += OnHudButtonClicked;
                    // These subscriptions are made only once, because stage 2 advances after it
                    // completes and never runs again.
                    _bottomHud.OnPKModeChanged += OnPKModeChanged;
                    // Debug handler that plays three effect names on the local player. Each Play
                    // call is skipped when no effect manager exists.
                    _bottomHud.OnDebugLevelUp += () =>
                    {
                        // Debug: Test level up effect
                        if (_worldState?.LocalPlayer != null)
                        {
                            uint playerUid = _worldState.LocalPlayer.UID;
                            _effectManager?.Play("LevelUp", playerUid);
                            _effectManager?.Play("level_up", playerUid);
                            _effectManager?.Play("LevelUp-5", playerUid);
                        }
                    };

                    // Wire skill slot hotkey texture from BottomHud
                    _skillSlot!.SetHotkeyTexture(_bottomHud.HotkeyTexture);

                    LogFile.Write("[WorldScene] Deferred stage 2: EffectManager and HUD");
                    break;
                // Stage 3 hands the stage-1 model manager to the dialog system, and that manager
                // may be uninitialized if stage 1 failed.
                case 3: _dialogSystem!.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    _dialogSystem!.LoadFonts(Game.Content.RootDirectory);
                    _dialogSystem!.SetModelManager(_characterModelManager);
                    // Initialize Server TTS and Civilian Chatter System
                    if (!_independentPalaceLocal)
                    {
                        // When Initialize returns false, the dialog system gets no TTS service and
                        // no chatter system is created. The service object is still kept in
                        // _serverTTSService.
                        _serverTTSService = new RenraDex.Game.Audio.TTS.ServerTTSService(
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"));
                        if (_serverTTSService!.Initialize())
                        {
                            _dialogSystem.SetServerTTSService(_serverTTSService);
                            _civilianChatterSystem = new RenraDex.Game.Audio.TTS.CivilianChatterSystem(
                                _serverTTSService,
                                _chatBubbleDisplay!,
                                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"));
                            LogFile.Write("[WorldScene] ServerTTS + CivilianChatter initialized");
                        }
                    }
                    _minimap = new Minimap(Game.GraphicsDevice, Game.Pixel);
                    // Starts the minimap's running state from the movement controller, or true
                    // when there is no controller.
                    _minimap.IsRunning = _movementController?.IsRunning ?? true;
                    _minimap.OnMovementModeChanged += OnMovementModeChanged;
                    // Toggles the GM window only if stage 2 created it.
                    _minimap.OnGmMenuRequested += () => _gmCommandWindow?.Toggle();
                    _minimap.OnTravelRequested += OnMinimapTravelRequested;
                    _travelConfirmDialog = new RenraDex.Game.UI.ConfirmationDialog();
                    LogFile.Write("[WorldScene] Deferred stage 3: Dialog and minimap");
                    break;
                case 4: _dustParticleSystem = new RenraDex.Game.Rendering.DustParticleSystem();
                    // Stages 4 through 9 each create and initialize systems with no waiting, so
                    // each of them finishes in a single call.
                    _dustParticleSystem.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    _footprintSystem = new RenraDex.Game.Rendering.FootprintSystem();
                    _footprintSystem.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    LogFile.Write("[WorldScene] Deferred stage 4: Particle systems");
                    break;
                case 5: _combatEffectSystem = new RenraDex.Game.Rendering.CombatEffectSystem();
                    _combatEffectSystem.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    _monsterAttackIndicatorSystem = new MonsterAttackIndicatorSystem();
                    _monsterAttackIndicatorSystem.Initialize(Game.GraphicsDevice);
                    // Initialize Monster Voice System
                    _monsterVoice = new MonsterVoiceSystem();
                    // The voice system is created just before this call, so the null-forgiving
                    // operator never hides a null here.
                    _monsterVoice!.Initialize(Game.Content.RootDirectory);
                    LogFile.Write("[WorldScene] MonsterVoiceSystem initialized");
                    LogFile.Write("[WorldScene] Deferred stage 5: Combat effects");
                    break;
                case 6: _teleportEffectSystem = new RenraDex.Game.Rendering.TeleportEffectSystem();
                    _teleportEffectSystem.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    // Wire teleport zones if map was loaded before this system was initialized
                    if (_mapLoader?.CurrentMap != null)
                    {
                        // Covers a map that finished loading before this stage: its teleport zones
                        // are handed over now, and the remembered teleport id is reset to -1.
                        _teleportEffectSystem.SetTeleportZones(_mapLoader.CurrentMap.Teleports.Teleports);
                        _lastTeleportId = -1;
                        LogFile.Write($"[WorldScene] Teleport effects retroactively set for already-loaded map");
                    }
                    // Initialize weapon trail system
                    _weaponTrailSystem = new WeaponTrailSystem(Game.GraphicsDevice);
                    _weaponTrailSystem.Initialize();
                    // Initialize teleport transition controller
                    _teleportTransition = new TeleportTransitionController();
                    _teleportTransition.Initialize(Game.GraphicsDevice);
                    LogFile.Write("[WorldScene] Deferred stage 6: Teleport and weapon effects");
                    break;
                case 7: // PostProcessingManager + WeatherSystem
                    // A local stopwatch splits stage 7 into three timings. afterPP is cumulative,
                    // afterWS is a difference, and the config time is the remainder. With 40 ms
                    // for post-processing, 100 ms elapsed after weather and 120 ms at the log, the
                    // line shows 40, 60 and 20.
                    var _perfWatch = System.Diagnostics.Stopwatch.StartNew();
                    _postProcessingManager = new RenraDex.Game.Rendering.PostProcessingManager(Game.GraphicsDevice);
                    _postProcessingManager.Initialize(Game.Content);
                    long afterPP = _perfWatch.ElapsedMilliseconds;

                    _weatherSystem = new RenraDex.Game.Rendering.WeatherSystem();
                    _weatherSystem.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory, Game.Content);
                    long afterWS = _perfWatch.ElapsedMilliseconds - afterPP;

                    // Load map weather config
                    LoadMapWeatherConfig();

                    LogFile.Write($"[PERF] Stage 7 breakdown: postProcess={afterPP}ms, weather={afterWS}ms, weatherConfig={_perfWatch.ElapsedMilliseconds - afterPP - afterWS}ms");

                    // Set base weather AFTER LoadMapWeatherConfig
                    if (_mapLoader != null && _mapLoader.IsMapLoaded)
                    {
                        // _mapBaseWeather is filled by LoadMapWeatherConfig, so a lookup made
                        // before that call would find nothing for the current map.
                        var mapIdInit = _mapLoader.CurrentMapId;
                        if (_mapBaseWeather.TryGetValue(mapIdInit, out var initWeather))
                        {
                            // The whole base list is kept as the forced weather, and each entry is
                            // also added to the weather system.
                            _currentForcedWeather = initWeather;
                            foreach (var w in initWeather)
                                _weatherSystem.AddWeather(w);
                        }
                    }

                    LogFile.Write("[WorldScene] Deferred stage 7: Post-processing and weather");
                    break;
                case 8: _cityIntroEffect = new RenraDex.Game.Rendering.CityIntroEffect();
                    _cityIntroEffect.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                    // Initialize bitmap font
                    _bitmapFontManager = new RenraDex.Game.Rendering.BitmapFontManager(Game.GraphicsDevice);
                    _bitmapFontManager.LoadFont("PixelFont", "Fonts/BitmapFonts/PixelFont.fnt");

                    // Stop login music now that we're transitioning to the game world
                    Audio.BGMSystem.Instance.StopLoginMusic();

                    // Create single shadow texture (per-entity oval shadows)
                    _shadowTexture = CreateShadowTexture(Game.GraphicsDevice, ShadowWidth, ShadowHeight);

                    // Initialize ComposedCoverSystem (dynamic multi-layer map effects)
                    _composedCoverSystem = new ComposedCoverSystem(Game.GraphicsDevice, RenraDex.Game.Content.GameContentManager.ContentRoot);
                    _composedCoverSystem.Initialize(_effectManager);

                    // Spawn composed covers from map data (if loaded late)
                    if (_mapLoader.CurrentMap != null && _mapLoader.CurrentMap.ComposedCovers.Items.Count > 0)
                    {
                        // Existing covers are cleared before the map's placements are spawned, so
                        // covers are not duplicated when some already exist.
                        _composedCoverSystem.Clear();
                        foreach (var placement in _mapLoader.CurrentMap.ComposedCovers.Items)
                        {
                            _composedCoverSystem.SpawnCover(placement);
                        }
                        LogFile.Write($"[WorldScene] Late-loaded {_mapLoader.CurrentMap.ComposedCovers.Items.Count} composed covers from map data");
                    }

                    LogFile.Write("[WorldScene] Deferred stage 8: City intro, fonts, textures, composed covers");
                    break;
                case 9: _spineAnimationSystem = new RenraDex.Game.Rendering.SpineAnimationSystem(Game.GraphicsDevice);
                    // The Spine system must exist before this call, which dereferences it with the
                    // null-forgiving operator.
                    LoadSpineCampfireAnimation();
                    LogFile.Write("[WorldScene] Deferred stage 9: Spine animations");
                    break;
                case 10:
                    // Stage 10 only logs; it still uses up one call before stage 11 starts.
                    LogFile.Write("[WorldScene] Deferred stage 10: (magic data already loaded)");
                    break;
                case 11:
                    // Wait for the skill box configuration to finish.
                    if (!_skillBox!.TryCompleteInitialConfiguration())
                        return;
                    // Wait for the inventory UI preparation to finish.
                    if (!TryCompleteInventoryUiPreparation())
                        return;

                    // Run the inventory UI initialization one step per frame.
                    _inventoryUiInitialization ??= LoadUiStages().GetEnumerator();
                    // The enumerator is created once through ??= and resumed on later calls. A
                    // true MoveNext means more steps remain, so the stage returns and continues on
                    // the next call. A false result ends the sequence, and the enumerator is then
                    // disposed and cleared.
                    if (_inventoryUiInitialization.MoveNext())
                        return;
                    _inventoryUiInitialization.Dispose();
                    _inventoryUiInitialization = null;

                    LogFile.Write("[WorldScene] Deferred stage 11: Inventory UI");
                    break;
                default:
                    // ── Final initialization ──
                    _deferredLoadingComplete = true;
                    // Restore the selected spell once all systems are ready.
                    if (_worldState?.LocalPlayer != null)
                    {
                        // Restoring the spell is the final step because by this point the skill
                        // box and inventory UI have finished in stage 11.
                        _skillManager!.RestoreSelectedSpell(_worldState.LocalPlayer.UID);
                    }
                    LogFile.Write("[WorldScene] Deferred loading COMPLETE - all systems initialized");
                    DebugConsole.Instance.Log("WorldScene fully loaded");
                    break;
            }
            long stageEndTime = _loadTimer.ElapsedMilliseconds;
            long stageDuration = stageEndTime - stageStartTime;
            long absoluteTime = _loadTimer.ElapsedMilliseconds;
            // Logs the index of the stage that just finished, before the increment below.
            LogFile.Write($"[PERF] Stage {_deferredLoadingStage}: {stageDuration}ms (total: {absoluteTime}ms)");
            if (_deferredLoadingComplete)
            {
                LogFile.Write($"[PERF] === All deferred loading complete in {absoluteTime}ms ===");
            }
            // Reached only through a case's break, never through an early return, which is what
            // lets a waiting stage retry.
            _deferredLoadingStage++;

        }

        /// <summary>
        /// Tries the content manager first and falls back to a direct directory read only when that
        /// did not load. Either way, only the first .json file found is used, in whatever order the
        /// enumeration returns.
        /// </summary>
        private void LoadSpineCampfireAnimation()
        {
            string campfireDir = "spine/campfire";

            // Try loading from ContentFile first
            if (GameContentManager.IsInitialized)
            {
                var files = GameContentManager.EnumerateFiles("spine/campfire/*.json").ToList();
                if (files.Count > 0)
                {
                    string fileName = Path.GetFileName(files[0]);
                    // The animation key, the directory and the bare file name are passed
                    // separately, and the result is stored as the loaded flag.
                    _spineAnimationLoaded = _spineAnimationSystem!.LoadAnimationFromContent("campfire", campfireDir, fileName);
                }
            }

            // Fallback to direct file read
            if (!_spineAnimationLoaded)
            {
                string spineCampfireDir = Path.Combine(Game.Content.RootDirectory, "spine", "campfire");
                if (ContentFile.DirectoryExists(spineCampfireDir))
                {
                    // A directory with no .json files leaves the loaded flag as it was.
                    string[] excpFiles = ContentFile.GetFiles(spineCampfireDir, "*.json");
                    if (excpFiles.Length > 0)
                    {
                        string fileName = Path.GetFileName(excpFiles[0]);
                        _spineAnimationLoaded = _spineAnimationSystem!.LoadAnimation("campfire", spineCampfireDir, fileName);
                    }
                }
            }
        }

        /// <summary>
        /// Reads MagicType.txt through the content manager, trying config/ before ini/. The loop
        /// stops at the first readable file even if it parses zero entries. In that case
        /// loadedCount stays 0 and the direct file read below runs, again preferring config/ over
        /// ini/. The skill box configuration is loaded at the end whatever the outcome.
        /// </summary>
        private void LoadMagicTypeData()
        {
            // Load magic type data from MagicType.txt (try config/ first, then ini/)
            int loadedCount = 0;
            string[] magicTypeCandidates = new[]
            {
                "config/MagicType.txt",
                "ini/MagicType.txt"
            };
            foreach (var relativePath in magicTypeCandidates)
            {
                // A null result means the candidate was not found, so the loop moves on to the
                // next path.
                string? content = GameContentManager.ReadText(relativePath);
                if (content != null)
                {
                    loadedCount = MagicTypeLoader.LoadFromContent(content, relativePath);
                    break;
                }
            }
            if (loadedCount == 0)
            {
                // Fall back to direct file read
                string magicTypePath = Path.Combine(Game.Content.RootDirectory, "config", "MagicType.txt");
                if (!ContentFile.Exists(magicTypePath))
                {
                    magicTypePath = Path.Combine(Game.Content.RootDirectory, "ini", "MagicType.txt");
                }
                if (ContentFile.Exists(magicTypePath))
                {
                    // The direct load's result is not counted; it runs only as a fallback.
                    MagicTypeLoader.Load(magicTypePath);
                }
            }

            // Load skill box configuration
            _skillBox!.LoadConfiguration(Game.Content.RootDirectory);
        }

        /// <summary>
        /// Starts the claim-reward animation from the clicked button toward the inventory's
        /// currency plates. Without an inventory window, fixed points near the top right are used.
        /// With a 1280-pixel-wide viewport, the silver target is (1200, 80) and the nugget target
        /// is (1060, 80).
        /// </summary>
        private void FireClaimAnimation(Vector2 buttonScreenPos, uint goldAmount, uint cpsAmount)
        {
            if (_claimRewardOverlay == null) return;

            Vector2 silverEnd = _inventoryWindow?.GetSilverPlateAnchor()
                ?? new Vector2(Game.GraphicsDevice.Viewport.Width - 80, 80);
            Vector2 nuggetEnd = _inventoryWindow?.GetCpsPlateAnchor()
                ?? new Vector2(Game.GraphicsDevice.Viewport.Width - 220, 80);
            _claimRewardOverlay.Trigger(buttonScreenPos, silverEnd, nuggetEnd, goldAmount, cpsAmount);
        }

        /// <summary>
        /// Dispatches HUD clicks by button name. Friend, Team and Guild/Group only log, and any
        /// unknown name is logged as a generic click.
        /// </summary>
        private void OnHudButtonClicked(string buttonName)
        {
            switch (buttonName)
            {
                case "Items":
                    // Toggle inventory window
                    if (_inventoryWindow != null)
                    {
                        _inventoryWindow.Toggle();
                        // The window is positioned only when the toggle has just made it visible,
                        // using the current viewport size.
                        if (_inventoryWindow.IsVisible)
                        {
                            _inventoryWindow.PositionTopRight(Game.GraphicsDevice.Viewport.Width, Game.GraphicsDevice.Viewport.Height);
                        }
                        DebugConsole.Instance.Log($"Inventory: {(_inventoryWindow.IsVisible ? "Open" : "Closed")}");
                    }
                    else
                    {
                        // Without an inventory window, a plain flag is flipped instead.
                        _showInventory = !_showInventory;
                        DebugConsole.Instance.Log($"Inventory (legacy): {(_showInventory ? "Open" : "Closed")}");
                    }
                    break;
                case "Status":
                    // Toggle status window
                    _statusWindow!.Toggle();
                    // On opening, the window is given the current local player, so it reflects the
                    // player at that moment.
                    if (_statusWindow.IsVisible)
                    {
                        _statusWindow.SetPlayer(_worldState.LocalPlayer);
                    }
                    DebugConsole.Instance.Log($"Status window: {(_statusWindow.IsVisible ? "Open" : "Closed")}");
                    break;
                case "Friend":
                    DebugConsole.Instance.Log("Friend button clicked");
                    break;
                case "Team":
                    DebugConsole.Instance.Log("Team button clicked");
                    break;
                case "Guild":
                // "Guild" and "Group" share the same handling.
                case "Group":
                    DebugConsole.Instance.Log("Guild/Group button clicked");
                    break;
                case "Quest":
                    if (_questsWindow != null)
                    {
                        // Acts as a toggle: it hides the window when it is visible, and otherwise
                        // opens it on the Quests tab.
                        if (_questsWindow.IsVisible) _questsWindow.Hide();
                        else _questsWindow.Open(QuestsWindow.Tab.Quests);
                    }
                    break;
                case "Trade":
                    // Toggle trade - enter target selection mode or cancel existing trade
                    if (_tradeWindow != null && _tradeWindow.IsVisible)
                    {
                        OnTradeCancel();
                    }
                    else
                    {
                        _tradeSelectMode = true;
                        _screenNotification?.Show("Click on a player to trade with");
                        DebugConsole.Instance.Log("Trade: Select a player to trade with");
                    }
                    break;
                case "Options":
                    _optionsWindow?.Toggle();
                    break;
                case "Skill":
                    // Toggle skill box
                    _skillBox!.Toggle();
                    if (_skillBox.IsVisible)
                    {
                        // The skill box is centered each time it opens.
                        _skillBox.CenterOnScreen(Game.GraphicsDevice.Viewport.Width, Game.GraphicsDevice.Viewport.Height);
                    }
                    DebugConsole.Instance.Log($"Skill box: {(_skillBox.IsVisible ? "Open" : "Closed")}");
                    break;
                default:
                    DebugConsole.Instance.Log($"Button clicked: {buttonName}");
                    break;
            }
        }

        /// <summary>
        /// Applies a PK mode change by first sending it to the server as a raw action packet
        /// carrying the player UID and the mode cast to a byte, then updating the local player and
        /// the HUD. Nothing is done when there is no local player.
        /// </summary>
        private void OnPKModeChanged(PKMode newMode)
        {
            // Send action packet to change PK mode via NetworkManager
            if (_worldState.LocalPlayer == null) return;

            byte[] packet = MsgAction.CreateSetPkMode(_worldState.LocalPlayer.UID, (byte)newMode);
            _networkManager.SendRaw(packet);

            // Update local player state
            _worldState.LocalPlayer.PKMode = newMode;

            // Update HUD
            _bottomHud!.SetPKMode(newMode);

            DebugConsole.Instance.Log($"PK Mode changed to: {newMode}");
        }

        /// <summary>
        /// Loads loose PNG textures from Content/assets under the application base directory.
        /// Missing files are skipped without a message. A single try surrounds every load, so an
        /// exception in one load skips all the loads after it and is logged once.
        /// </summary>
        private void LoadTextures()
        {
            string contentPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "assets");
            string grass1Path = Path.Combine(contentPath, "tiles", "grass_01.png");
            string grass2Path = Path.Combine(contentPath, "tiles", "grass_02.png");
            string playerPath = Path.Combine(contentPath, "sprites", "player_idle.png");

            try
            {
                // Load grass textures
                if (ContentFile.Exists(grass1Path))
                {
                    // "using var" closes the stream when the if block ends, after FromStream has
                    // read it into the texture.
                    using var stream = ContentFile.OpenRead(grass1Path);
                    _grassTexture1 = Texture2D.FromStream(Game.GraphicsDevice, stream);
                    DebugConsole.Instance.Log("Loaded grass_01.png texture");
                }

                if (ContentFile.Exists(grass2Path))
                {
                    using var stream = ContentFile.OpenRead(grass2Path);
                    _grassTexture2 = Texture2D.FromStream(Game.GraphicsDevice, stream);
                    DebugConsole.Instance.Log("Loaded grass_02.png texture");
                }

                // Load player sprite
                if (ContentFile.Exists(playerPath))
                {
                    using var stream = ContentFile.OpenRead(playerPath);
                    _playerSprite = Texture2D.FromStream(Game.GraphicsDevice, stream);
                    DebugConsole.Instance.Log("Loaded player_idle.png sprite");
                }

                // Load smith tiles (fire animation frames)
                string smithBasePath = Path.Combine(contentPath, "tiles", "smith");
                int smithLoaded = 0;
                for (int i = 0; i < 12; i++)
                {
                    // The index is zero-padded to three digits, so i = 7 reads smith007.png and
                    // the loop covers smith000 to smith011. A missing frame leaves its slot in
                    // _smithTiles untouched.
                    string filename = $"smith{i:D3}.png";
                    string smithPath = Path.Combine(smithBasePath, filename);
                    if (ContentFile.Exists(smithPath))
                    {
                        using var stream = ContentFile.OpenRead(smithPath);
                        _smithTiles[i] = Texture2D.FromStream(Game.GraphicsDevice, stream);
                        smithLoaded++;
                    }
                }
                // Only frames that were actually found are counted, and nothing is logged when
                // none were found.
                if (smithLoaded > 0)
                {
                    DebugConsole.Instance.Log($"Loaded {smithLoaded} smith tiles (256x256)");
                }
            }
            catch (Exception ex)
            {
                DebugConsole.Instance.LogError($"Failed to load textures: {ex.Message}");
            }
        }
    }
}
