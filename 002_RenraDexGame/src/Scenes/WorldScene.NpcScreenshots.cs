/*
 * Runs a debug capture mode that renders each NPC or companion mesh alone into an offscreen render
 * target and saves a cropped, transparent PNG for each direction. The same partial class also
 * keeps local locomotion tuning in sync and routes queued NPC asset loads. A Start method builds
 * the ordered mesh list, skips leading meshes whose PNGs already exist, and sets the state to
 * LoadingModel. After that, UpdateNpcScreenshotMode handles load failures and timeouts on the
 * update side, while DrawNpcScreenshotCapture draws and saves the current mesh/direction on the
 * draw side. Their Advance and Skip callbacks move _npcScreenshotIndex and either _currentDir or
 * _companionDirIndex forward until the index passes the list end and the state becomes Done. NPC
 * and companion captures share one state field, one mesh list and one output folder, so only one
 * of them can run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
using System.Net.Http;
using RenraDex.Core;
using RenraDex.Core.Network;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.UI;
using DiscordRPC;
using System.IO;
using System.Text.Json;
using RenraDex.Core.Content;
using RenraDex.Core.Movement;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Renders monster mesh capture mode overlay.
        /// </summary>
        private void DrawMonsterScreenshotOverlay(SpriteBatch spriteBatch)
        {
            // Nothing is drawn while idle; every other state shows either the final mesh count or
            // the progress of the current capture.
            if (_monsterScreenshotState == MonsterScreenshotState.Idle)
                return;

            var font = this.Game.FontSystem.GetFont(20);
            var vp = this.Game.GraphicsDevice.Viewport;

            // Status text
            string statusText;
            if (_monsterScreenshotState == MonsterScreenshotState.Done)
            {
                statusText = $"Monster Screenshot Mode: DONE ({_monsterMeshIds?.Count ?? 0} meshes)";
            }
            else
            {
                int total = _monsterMeshIds?.Count ?? 0;
                // Falls back to mesh 0 when the list is missing or the index has passed its end,
                // so the list indexer is never read out of range.
                int meshId = _monsterMeshIds != null && _monsterScreenshotIndex < _monsterMeshIds.Count
                    ? _monsterMeshIds[_monsterScreenshotIndex] : 0;
                // The index is shown 1-based: index 0 of a 12-mesh list reads "1/12".
                statusText = $"Capturing Monster {_monsterScreenshotIndex + 1}/{total} — Mesh {meshId} (frame {_monsterScreenshotWaitFrames})";
            }

            var pixel = this.Game.Pixel;
            // With no pixel texture only the text is drawn; the 36-pixel band starts at y 36, and
            // the text at y 44 sits inside it.
            if (pixel != null)
                spriteBatch.Draw(pixel, new Rectangle(0, 36, vp.Width, 36), Color.Black * 0.75f);

            font.DrawText(spriteBatch, statusText, new System.Numerics.Vector2(10f, 44f), Color.LimeGreen);
        }

        #region Locomotion animation tuning

        /// <summary>
        /// Gives the gait calibration object to the GM window and the modern player renderer on
        /// every call, then works out the effective tuning. Moderators get their calibration
        /// applied on top of the server values; everyone else uses the server-approved tuning, or
        /// Default when there is no local player.
        /// </summary>
        private void UpdateLocomotionTuning()
        {
            if (_gmCommandWindow != null)
                _gmCommandWindow.AnimationCalibration = _gaitCalibration;

            if (_modernPlayers != null)
                _modernPlayers.GaitCalibration = _gaitCalibration;

            // Start from the server-approved locomotion tuning.
            PlayerLocomotionTuning serverApproved =
                _worldState.LocalPlayer?.ApprovedLocomotionTuning ??
                PlayerLocomotionTuning.Default;
            // The local player is checked for null again here because ApplyMovement needs its
            // Body.
            PlayerLocomotionTuning effective = IsLocalPlayerModerator() && _worldState.LocalPlayer != null
                ? _gaitCalibration.ApplyMovement(_worldState.LocalPlayer.Body, serverApproved)
                : serverApproved;

            // Apply movement immediately when either the local tuning or the world state
            // is out of date, so the movement controller and renderers share the same values.
            if (_locomotionTuning != effective ||
                _worldState.LocalLocomotionTuning != effective)
            {
                ApplyLocomotionTuning(effective);
            }

            // This runs even when nothing changed, so the modern player renderer always holds the
            // current effective tuning.
            if (_modernPlayers != null)
                _modernPlayers.LocalLocomotionTuning = effective;
        }

        private void ApplyLocomotionTuning(PlayerLocomotionTuning values)
        {
            // Validation runs before any field is written.
            values.Validate();

            // A step already in progress keeps its proportion: the remaining cooldown is scaled by
            // old movement over new movement for the same run/diagonal kind of step. For example,
            // a cooldown of 0.2 with old movement 0.5 and new movement 0.25 becomes 0.2 × 0.5 /
            // 0.25 = 0.4.
            if (_moveCooldown > 0d)
            {
                bool diagonal = PlayerLocomotionTuning.IsScreenDiagonal(_keyboardStepDirection);
                float currentMovement = _locomotionTuning.Movement(_keyboardStepRunning, diagonal);
                float newMovement = values.Movement(_keyboardStepRunning, diagonal);
                _moveCooldown *= currentMovement / newMovement;
            }

            // The new values are then given to every consumer (the controller if present, the
            // world state and the modern player renderer), so they all share them.
            _locomotionTuning = values;
            _movementController?.SetTuning(values);
            _worldState.LocalLocomotionTuning = values;
            if (_modernPlayers != null)
                _modernPlayers.LocalLocomotionTuning = values;
        }

        #endregion

        /// <summary>
        /// The lifted comparison `_earlyNpcMeshList?.Count &gt; 0` is false when the list is null,
        /// so a null list counts as nothing pending.
        /// </summary>
        private bool HasPendingNpcAssetDiscovery =>
            (_npcAssetDiscovery?.PendingCount ?? 0) > 0 ||
            _earlyNpcMeshList?.Count > 0;

        private void QueueNpcAssetDiscovery(int meshId, int direction = -1)
        {
            // The discovery object is created lazily on first use, rooted at the Content folder
            // under the application base directory. The default direction of -1 means no specific
            // direction.
            _npcAssetDiscovery ??= new NpcAssetDiscovery(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"));
            _npcAssetDiscovery.Queue(meshId, direction);
        }

        private void ProcessNpcAssetDiscovery()
        {
            // Returns until the model manager, the simulated NPC system and a non-empty discovery
            // queue all exist.
            if (_characterModelManager == null || _simulatedNpcSystem == null ||
                _npcAssetDiscovery == null || _npcAssetDiscovery.PendingCount == 0)
            {
                return;
            }

            var preloadIds = new HashSet<int>();
            var spawnDirections = new List<(int MeshId, int Direction)>();
            // Each drained entry takes one route. Simulated entries go to the simulated system
            // only while that setting is on; entries with a negative direction go into one preload
            // set; all others are queued per direction in drain order. For example, (1001,-1),
            // (1001,-1), (1002,3) gives the preload set {1001} and the queue entry (1002,3).
            _npcAssetDiscovery.Drain((meshId, direction, route) =>
            {
                if (route == NpcAssetRoute.Simulated && PerformanceSettings.UseSimulatedNpcs)
                {
                    _simulatedNpcSystem.QueueLoad(meshId);
                    return;
                }

                if (direction < 0)
                {
                    preloadIds.Add(meshId);
                    return;
                }

                spawnDirections.Add((meshId, direction));
            });

            // Entries are gathered first so preloading happens as one batched call after the drain
            // finishes.
            if (preloadIds.Count > 0)
                _characterModelManager.PreloadNpcModels(preloadIds);

            foreach (var (meshId, direction) in spawnDirections)
                _characterModelManager.QueueNpcModelLoad(meshId, direction);
        }

        private void ResetNpcAssetDiscovery()
        {
            _npcAssetDiscovery?.Reset();
            // After this, HasPendingNpcAssetDiscovery depends only on the discovery object's own
            // pending count.
            _earlyNpcMeshList = null;
        }

        /// <summary>
        /// Toggles NPC screenshot mode. Captures mesh+dec animations for all NPC meshes
        /// using dir1 and dir7 at 0deg and 45deg rotations.
        /// </summary>
        private void StartNpcScreenshotMode()
        {
            // Any state other than Idle, Done included, cancels the capture. A second call after
            // completion therefore returns to Idle instead of starting again. The state is shared
            // with companion capture, so this also cancels a companion run.
            if (_npcScreenshotState != NpcScreenshotState.Idle)
            {
                // Toggle off
                _npcScreenshotState = NpcScreenshotState.Idle;
                _npcMeshIds = null;
                _companionCaptureMode = false;
                LogFile.Write("[NPC-SCREENSHOT] Cancelled by user");
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: CANCELLED");
                return;
            }

            // Locate the server data folder relative to the executable directory, with a closer fallback.
            string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "..", "..", "..", "..", "COServer", "ServerFileDatabase");
            // The first candidate is four directories above the executable; if it is missing, the
            // fallback is one directory up, resolved to an absolute path.
            if (!ContentFile.DirectoryExists(dataPath))
                dataPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "COServer", "ServerFileDatabase"));

            // ===== Discover all unique NPC mesh IDs =====
            var meshIds = new HashSet<int>();

            string npcsFile = Path.Combine(dataPath, "Npcs.txt");
            if (ContentFile.Exists(npcsFile))
            {
                foreach (var line in ContentFile.ReadAllLines(npcsFile))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split(',');
                    // Columns: 0=id, 1=name, 2=action/mesh_spawn_id(meshID)
                    if (parts.Length >= 3 && int.TryParse(parts[2].Trim(), out int meshId) && meshId > 0)
                        meshIds.Add(meshId);
                }
                LogFile.Write($"[NPC-SCREENSHOT] Npcs.txt: {meshIds.Count} unique mesh IDs");
            }
            else
            {
                LogFile.Write("[NPC-SCREENSHOT] Npcs.txt not found at: " + npcsFile);
            }

            string sobNpcsFile = Path.Combine(dataPath, "SobNpcs.txt");
            if (ContentFile.Exists(sobNpcsFile))
            {
                // The count from before this file is kept so the log reports only IDs that this
                // file added.
                int before = meshIds.Count;
                foreach (var line in ContentFile.ReadAllLines(sobNpcsFile))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split(',');
                    // Columns: 0=type, 1=id, 2=name, 3=mesh_id
                    if (parts.Length >= 4 && int.TryParse(parts[3].Trim(), out int meshId) && meshId > 0)
                        meshIds.Add(meshId);
                }
                LogFile.Write($"[NPC-SCREENSHOT] SobNpcs.txt: {meshIds.Count - before} new mesh IDs added");
            }
            else
            {
                LogFile.Write("[NPC-SCREENSHOT] SobNpcs.txt not found at: " + sobNpcsFile);
            }

            // When both files are missing, the method returns before any capture state is set, so
            // the mode stays Idle.
            if (!ContentFile.Exists(npcsFile) && !ContentFile.Exists(sobNpcsFile))
            {
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: No NPC data files found!");
                return;
            }

            if (meshIds.Count == 0)
            {
                LogFile.Write("[NPC-SCREENSHOT] No mesh IDs found in Npcs.txt or SobNpcs.txt");
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: No mesh IDs found!");
                return;
            }

            // Sorting ascending keeps the capture order, and so the resume point, the same between
            // runs.
            _npcMeshIds = meshIds.OrderBy(id => id).ToList();
            _npcScreenshotIndex = 0;
            _npcScreenshotWaitFrames = 0;
            _currentDir = CaptureDirection.Dir1; // Start with directions 1/7
            _companionCaptureMode = false;
            // The state is set before SkipExistingScreenshots because that call may switch it
            // straight to Done.
            _npcScreenshotState = NpcScreenshotState.LoadingModel;

            // Prepare output directory
            _npcScreenshotOutputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "assets", "npcScreenshots");
            Directory.CreateDirectory(_npcScreenshotOutputDir);

            // Skip meshes that already have both PNGs
            SkipExistingScreenshots();

            LogFile.Write($"[NPC-SCREENSHOT] Started — {_npcMeshIds.Count} unique mesh IDs to capture, output: {_npcScreenshotOutputDir}");
            UI.DebugConsole.Instance.Log($"NPC Screenshot Mode: ON — {_npcMeshIds.Count} meshes. Press F5 to cancel.");
        }

        /// <summary>
        /// Skips meshes for directions that already exist on disk.
        /// Auto-skips directions already captured; moves to next mesh when both are present.
        /// Called from StartNpcScreenshotMode().
        /// </summary>
        private void SkipExistingScreenshots()
        {
            // Walks forward from the current index and skips meshes that already have both PNGs.
            // At the first mesh still missing one, it picks the start direction: Dir7 if only dir1
            // exists, otherwise Dir1, which then goes on to Dir7 as usual. Only the leading run of
            // finished meshes is skipped; meshes after the first unfinished one are captured again
            // even if their files exist.
            if (_npcMeshIds == null || _npcScreenshotOutputDir == null)
                return;

            while (_npcScreenshotIndex < _npcMeshIds.Count)
            {
                int meshId = _npcMeshIds[_npcScreenshotIndex];
                string png1 = Path.Combine(_npcScreenshotOutputDir, $"{meshId}_dir1.png");
                string png7 = Path.Combine(_npcScreenshotOutputDir, $"{meshId}_dir7.png");
                bool has1 = ContentFile.Exists(png1);
                bool has7 = ContentFile.Exists(png7);

                if (has1 && has7)
                {
                    LogFile.Write($"[NPC-SCREENSHOT] Skipping mesh {meshId} — both directions exist");
                    _npcScreenshotIndex++;
                    continue;
                }

                // The enum's integer value forms the saved file name elsewhere, so these checks
                // for "_dir1"/"_dir7" only match while Dir1 and Dir7 keep the values 1 and 7.
                _currentDir = has1 && !has7 ? CaptureDirection.Dir7 : CaptureDirection.Dir1;
                break;
            }

            // If all meshes are skipped, move to Done state
            if (_npcScreenshotIndex >= _npcMeshIds.Count)
            {
                _npcScreenshotState = NpcScreenshotState.Done;
                LogFile.Write("[NPC-SCREENSHOT] All meshes already captured!");
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: All already captured!");
            }
        }

        /// <summary>
        /// Starts companion capture mode: captures all 8 directions for each of the 11
        /// companion mesh IDs. Calling again while a capture is running cancels it.
        /// </summary>
        internal void StartCompanionCaptureMode()
        {
            if (_npcScreenshotState != NpcScreenshotState.Idle)
            {
                _npcScreenshotState = NpcScreenshotState.Idle;
                _npcMeshIds = null;
                _companionCaptureMode = false;
                LogFile.Write("[COMPANION-SCREENSHOT] Cancelled by user");
                UI.DebugConsole.Instance.Log("Companion Capture: CANCELLED");
                return;
            }

            // A copy of the companion table, kept in table order rather than sorted.
            _npcMeshIds = new List<int>(CompanionMeshIds);
            _npcScreenshotIndex = 0;
            // Companion mode tracks its direction through _companionDirIndex into
            // CompanionCaptureDirs and does not use _currentDir.
            _companionDirIndex = 0;
            _npcScreenshotWaitFrames = 0;
            _companionCaptureMode = true;
            _npcScreenshotState = NpcScreenshotState.LoadingModel;

            _npcScreenshotOutputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "assets", "npcScreenshots");
            Directory.CreateDirectory(_npcScreenshotOutputDir);

            SkipExistingCompanionScreenshots();

            LogFile.Write($"[COMPANION-SCREENSHOT] Started — {CompanionMeshIds.Length} companion meshes × {CompanionCaptureDirs.Length} directions, output: {_npcScreenshotOutputDir}");
            UI.DebugConsole.Instance.Log($"Companion Capture: ON — {CompanionMeshIds.Length} meshes × 8 dirs. Press button again to cancel.");
        }

        /// <summary>
        /// Skips directions already captured for the current companion mesh.
        /// Advances meshIndex when all directions are done.
        /// </summary>
        private void SkipExistingCompanionScreenshots()
        {
            // The outer loop walks meshes and the inner loop walks directions. The first missing
            // PNG stops both loops, leaving the index and direction index on it. For example, if
            // mesh A has every file and mesh B has its first two, the result is index 1, direction
            // index 2.
            if (_npcMeshIds == null || _npcScreenshotOutputDir == null)
                return;

            while (_npcScreenshotIndex < _npcMeshIds.Count)
            {
                int meshId = _npcMeshIds[_npcScreenshotIndex];
                bool anyDirRemaining = false;

                while (_companionDirIndex < CompanionCaptureDirs.Length)
                {
                    int dir = CompanionCaptureDirs[_companionDirIndex];
                    string png = Path.Combine(_npcScreenshotOutputDir, $"{meshId}_dir{dir}.png");
                    if (!ContentFile.Exists(png))
                    {
                        anyDirRemaining = true;
                        break;
                    }
                    LogFile.Write($"[COMPANION-SCREENSHOT] Skipping mesh {meshId} dir{dir} — already exists");
                    _companionDirIndex++;
                }

                if (anyDirRemaining)
                    break;

                // All 8 dirs for this mesh done — advance to next mesh
                LogFile.Write($"[COMPANION-SCREENSHOT] All dirs for mesh {meshId} already captured, skipping");
                _npcScreenshotIndex++;
                // The direction index resets only when moving to a new mesh; the first mesh starts
                // from whatever index Start set, which is 0.
                _companionDirIndex = 0;
            }

            if (_npcScreenshotIndex >= _npcMeshIds.Count)
            {
                _npcScreenshotState = NpcScreenshotState.Done;
                LogFile.Write("[COMPANION-SCREENSHOT] All companion meshes already captured!");
                UI.DebugConsole.Instance.Log("Companion Capture: All already captured!");
            }
        }

        /// <summary>
        /// Updates NPC screenshot mode state machine (used in Update method).
        /// </summary>
        private void UpdateNpcScreenshotMode()
        {
            // This is the update half of the state machine; it never captures. The actual save
            // happens in DrawNpcScreenshotCapture during drawing.
            if (_npcScreenshotState == NpcScreenshotState.Idle || _npcScreenshotState == NpcScreenshotState.Done)
                return;

            if (_npcMeshIds == null || _characterModelManager == null)
                return;

            // Catches an index that is already past the end, for example when the last skip
            // happened outside the callbacks.
            if (_npcScreenshotIndex >= _npcMeshIds.Count)
            {
                _npcScreenshotState = NpcScreenshotState.Done;
                LogFile.Write("[NPC-SCREENSHOT] All meshes captured!");
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: DONE — all meshes captured!");
                return;
            }

            if (_npcScreenshotState == NpcScreenshotState.LoadingModel)
            {
                int meshId = _npcMeshIds[_npcScreenshotIndex];

                // Check if model failed to load — skip this mesh immediately
                string skipLogTag = _companionCaptureMode ? "[COMPANION-SCREENSHOT]" : "[NPC-SCREENSHOT]";
                // A failed load skips the whole mesh: in NPC mode both directions, in companion
                // mode every remaining direction.
                if (_characterModelManager.IsNpcModelFailed(meshId))
                {
                    LogFile.Write($"{skipLogTag} Skipping mesh {meshId} — model failed to load");
                    if (_companionCaptureMode)
                        SkipCurrentCompanionMesh();
                    else
                        SkipCurrentMesh();
                    return;
                }

                // The counter counts update frames spent on the current mesh/direction and is
                // reset by every advance or skip. Once it exceeds NpcScreenshotTimeout the whole
                // mesh is skipped, even if earlier directions were already saved.
                _npcScreenshotWaitFrames++;
                if (_npcScreenshotWaitFrames > NpcScreenshotTimeout)
                {
                    LogFile.Write($"{skipLogTag} Timeout waiting for mesh {meshId}, skipping");
                    if (_companionCaptureMode)
                        SkipCurrentCompanionMesh();
                    else
                        SkipCurrentMesh();
                }
            }
        }

        /// <summary>
        /// Draws a single NPC mesh animation to the RenderTarget and saves it as PNG.
        /// Dispatches to the companion or standard capture path based on _companionCaptureMode.
        /// </summary>
        private void DrawNpcScreenshotCapture()
        {
            // Must run inside the draw phase because it binds a render target and draws. The
            // guards mirror UpdateNpcScreenshotMode so both halves agree on when capture is
            // active.
            if (_npcScreenshotState != NpcScreenshotState.LoadingModel)
                return;

            if (_npcMeshIds == null || _characterModelManager == null || _npcScreenshotOutputDir == null)
                return;

            if (_npcScreenshotIndex >= _npcMeshIds.Count)
                return;

            if (_companionCaptureMode)
                DrawCompanionCapture();
            else
                DrawNpcCapture();
        }

        /// <summary>
        /// Standard NPC screenshot capture: dir1 then dir7, per mesh.
        /// </summary>
        private void DrawNpcCapture()
        {
            int meshId = _npcMeshIds[_npcScreenshotIndex];
            // The rotation is the enum's integer value times π/4, one 45° step per unit; with
            // values 1 and 7 this gives 45° and 315°.
            float captureRotation = (int)_currentDir * MathHelper.PiOver4;

            // Which callback fires depends on the outcome: a non-modern model skips the mesh, a
            // saved PNG moves to the next direction, and an exception skips the mesh. If nothing
            // was drawn or no pixels were visible, no callback fires, so the same direction is
            // retried next frame until the update timeout skips it.
            DrawSingleMeshDir(meshId, captureRotation, (int)_currentDir, "[NPC-SCREENSHOT]",
                onSkipMesh: SkipCurrentMesh,
                onSaved: AdvanceToNextMesh,
                onError: SkipCurrentMesh);
        }

        /// <summary>
        /// Companion capture: captures the current direction for the companion mesh.
        /// </summary>
        private void DrawCompanionCapture()
        {
            int meshId = _npcMeshIds[_npcScreenshotIndex];
            // The same direction number sets both the rotation and the file name, which keeps
            // resume checks in SkipExistingCompanionScreenshots matching.
            int dir = CompanionCaptureDirs[_companionDirIndex];
            float captureRotation = dir * MathHelper.PiOver4;

            DrawSingleMeshDir(meshId, captureRotation, dir, "[COMPANION-SCREENSHOT]",
                onSkipMesh: SkipCurrentCompanionMesh,
                onSaved: AdvanceToNextCompanionDir,
                onError: SkipCurrentCompanionMesh);
        }

        /// <summary>
        /// Shared capture logic: sets up RT, draws mesh, crops, saves PNG.
        /// </summary>
        private bool DrawSingleMeshDir(
            int meshId, float captureRotation, int dirNumber, string logTag,
            Action onSkipMesh, Action onSaved, Action onError)
        {
            // Saves the device and renderer state, draws the mesh into the offscreen target with a
            // fixed orthographic camera, saves the PNG, and restores everything in finally.
            // Returns true only when a PNG was written.
            var device = this.Game.GraphicsDevice;

            RenderTargetBinding[]? originalRenderTargets = null;
            Viewport originalViewport = default;
            BlendState? originalBlendState = null;
            DepthStencilState? originalDepthStencilState = null;
            RasterizerState? originalRasterizerState = null;
            SamplerState? originalSamplerState = null;
            Rectangle originalScissor = default;
            Matrix? originalView = null;
            Matrix? originalProjection = null;
            // Set only after every original value has been read. If reading throws, finally
            // therefore skips the restore instead of writing back default Viewport or Rectangle
            // values.
            bool hasOriginalMatrices = false;

            // Read outside the try so finally can always put the shadow flag back.
            bool originalShadowEnabled = _characterModelManager.ShadowSystem.Enabled;
            bool savedAlpha = false;

            try
            {
                originalRenderTargets = device.GetRenderTargets();
                originalViewport = device.Viewport;
                originalBlendState = device.BlendState;
                originalDepthStencilState = device.DepthStencilState;
                originalRasterizerState = device.RasterizerState;
                originalSamplerState = device.SamplerStates[0];
                originalScissor = device.ScissorRectangle;
                var originalSkinnedRenderer = _characterModelManager.Renderer;
                originalView = originalSkinnedRenderer.View;
                originalProjection = originalSkinnedRenderer.Projection;
                hasOriginalMatrices = true;

                // The target is created lazily and reused across frames, and rebuilt if it was
                // disposed. The depth buffer lets the model depth-test against itself.
                if (_npcScreenshotRT == null || _npcScreenshotRT.IsDisposed)
                {
                    _npcScreenshotRT = new RenderTarget2D(
                        device,
                        RenderWidth,
                        RenderHeight,
                        false,
                        SurfaceFormat.Color,
                        DepthFormat.Depth24,
                        0,
                        RenderTargetUsage.PreserveContents);
                }

                device.SetRenderTarget(_npcScreenshotRT);
                device.Viewport = new Viewport(0, 0, RenderWidth, RenderHeight);
                // Clearing to transparent means the later alpha scan finds only pixels the model
                // drew.
                device.Clear(Color.Transparent);

                // Camera: orthographic, placed above and in front of the NPC.
                const float orthoWidth = 300f;
                // The height is scaled from the width by the target's aspect ratio, so world units
                // per pixel match on both axes.
                const float orthoHeight = orthoWidth * RenderHeight / RenderWidth;
                // Aim at half the NPC hit height, shifted by the vertical origin offset.
                const float camZ = 200f;
                // Converts 100 render target pixels into world units, using
                // orthoHeight / RenderHeight as world units per pixel. This shifts the look-at
                // point upward.
                float originY = orthoHeight / RenderHeight * 100f;
                // The camera sits 140 units above the target and 200 units forward on Z, so it
                // looks slightly downward at the model standing at the origin.
                var target = new Vector3(0f, 100f * 0.5f + originY, 0f);
                var camera = new Vector3(0f, 100f * 0.5f + originY + 140f, camZ);

                _characterModelManager.SetOrthographicCamera(
                    orthoWidth,
                    orthoHeight,
                    camera,
                    target);

                _characterModelManager.Begin();
                // Shadows are switched off after Begin for this single draw only; finally restores
                // the saved flag.
                _characterModelManager.ShadowSystem.Enabled = false;
                bool drawn = _characterModelManager.DrawNpc(
                    meshId,
                    Vector3.Zero,
                    captureRotation,
                    1f,
                    true,
                    false,
                    1f,
                    null);

                if (drawn)
                {
                    // The target is unbound first so its pixels can be read back with GetData
                    // inside SaveRenderTargetToPng.
                    device.SetRenderTarget(null);

                    // Only modern gltf assets are valid NPCs
                    if (!_characterModelManager.IsNpcModelModern(meshId))
                    {
                        LogFile.Write($"{logTag} Skipping mesh {meshId} — not a modern model");
                        onSkipMesh();
                    }
                    else if (SaveRenderTargetToPng(_npcScreenshotRT, meshId, dirNumber, logTag))
                    {
                        savedAlpha = true;
                        onSaved();
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"{logTag} Error capturing mesh {meshId} dir{dirNumber}: {ex.Message}");
                onError();
            }
            finally
            {
                if (hasOriginalMatrices)
                {
                    try
                    {
                        // An empty or missing saved binding means the back buffer was active, so
                        // the target is set to null.
                        if (originalRenderTargets == null || originalRenderTargets.Length == 0)
                            device.SetRenderTarget(null);
                        else
                            device.SetRenderTargets(originalRenderTargets);

                        device.Viewport = originalViewport;
                        // Each restored state falls back to a stock default when the saved value
                        // was null.
                        device.BlendState = originalBlendState ?? BlendState.AlphaBlend;
                        device.DepthStencilState = originalDepthStencilState ?? DepthStencilState.Default;
                        device.RasterizerState = originalRasterizerState ?? RasterizerState.CullCounterClockwise;
                        device.SamplerStates[0] = originalSamplerState ?? SamplerState.LinearClamp;
                        device.ScissorRectangle = originalScissor;

                        // This undoes the orthographic view and projection that
                        // SetOrthographicCamera installed on the renderer.
                        var originalSkinnedRenderer = _characterModelManager.Renderer;
                        if (originalView.HasValue && originalProjection.HasValue)
                            originalSkinnedRenderer.SetViewProjection(originalView.Value, originalProjection.Value);
                    }
                    catch (Exception restoreEx)
                    {
                        LogFile.Write(logTag + " State restoration failed: " + restoreEx.Message);
                    }
                }

                _characterModelManager.ShadowSystem.Enabled = originalShadowEnabled;
            }

            return savedAlpha;
        }

        /// <summary>
        /// Saves the captured NPC screenshot RenderTarget as a transparent PNG,
        /// cropping to the bounding box of visible pixels.
        /// </summary>
        private bool SaveRenderTargetToPng(RenderTarget2D renderTarget, int meshId, int direction, string logTag = "NPC-SCREENSHOT")
        {
            if (_npcScreenshotOutputDir == null)
                return false;

            int fullWidth = renderTarget.Width;
            int fullHeight = renderTarget.Height;

            // Reads the whole target into a row-major array where pixel (x, y) sits at y × width +
            // x.
            var colorData = new Color[fullWidth * fullHeight];
            renderTarget.GetData(colorData);

            // Find the bounding box of visible pixels.
            int minX = fullWidth;
            int minY = fullHeight;
            int maxX = 0;
            int maxY = 0;

            for (int y = 0; y < fullHeight; y++)
            {
                for (int x = 0; x < fullWidth; x++)
                {
                    if (colorData[y * fullWidth + x].A > 0)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // With no visible pixel, minX stays at fullWidth, above maxX = 0. Returning false
            // makes the caller fire no callback, so the direction is tried again next frame.
            if (maxX < minX || maxY < minY)
            {
                LogFile.Write($"[{logTag}] Mesh {meshId} dir{direction} — no visible pixels, will retry");
                return false;
            }

            // Bounds are inclusive, so a single visible pixel gives a 1×1 crop.
            int cropWidth = maxX - minX + 1;
            int cropHeight = maxY - minY + 1;

            // Expand crop by 5% of dimensions on each side so the sprite edges are not clipped.
            int padX = (int)(cropWidth * 0.05f);
            int padY = (int)(cropHeight * 0.05f);
            minX = Math.Max(0, minX - padX);
            minY = Math.Max(0, minY - padY);
            maxX = Math.Min(fullWidth - 1, maxX + padX);
            maxY = Math.Min(fullHeight - 1, maxY + padY);
            cropWidth = maxX - minX + 1;
            cropHeight = maxY - minY + 1;

            // Copies the cropped region channel by channel into an ImageSharp RGBA image, which is
            // disposed after saving.
            using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(cropWidth, cropHeight);
            for (int cy = 0; cy < cropHeight; cy++)
            {
                for (int cx = 0; cx < cropWidth; cx++)
                {
                    var c = colorData[(minY + cy) * fullWidth + (minX + cx)];
                    image[cx, cy] = new SixLabors.ImageSharp.PixelFormats.Rgba32(c.R, c.G, c.B, c.A);
                }
            }

            // The name follows the same "{mesh}_dir{n}.png" pattern the skip methods check; an
            // existing file of that name is overwritten.
            string path = Path.Combine(_npcScreenshotOutputDir, $"{meshId}_dir{direction}.png");
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, path);
            LogFile.Write($"[{logTag}] Saved mesh {meshId} dir{direction} ({cropWidth}x{cropHeight}, cropped from {fullWidth}x{fullHeight}) to {path}");
            return true;
        }

        /// <summary>
        /// Moves from dir1 to dir7 of the current mesh, or to the next mesh after dir7.
        /// </summary>
        private void AdvanceToNextMesh()
        {
            // If we just captured dir1, move to dir7
            if (_currentDir == CaptureDirection.Dir1)
            {
                // Saving dir1 leads to dir7 of the same mesh, with the wait counter reset for it.
                _currentDir = CaptureDirection.Dir7;
                _npcScreenshotWaitFrames = 0;
                _npcScreenshotState = NpcScreenshotState.LoadingModel;
                return;
            }

            // If we just captured dir7, advance to next mesh
            _currentDir = CaptureDirection.Dir1;
            // Saving dir7 moves to Dir1 of the next mesh.
            _npcScreenshotIndex++;
            _npcScreenshotWaitFrames = 0;
            _npcScreenshotState = NpcScreenshotState.LoadingModel;

            if (_npcScreenshotIndex >= (_npcMeshIds?.Count ?? 0))
            {
                // Marks the finished run as an NPC run, not a companion run.
                _lastCaptureWasCompanion = false;
                _npcScreenshotState = NpcScreenshotState.Done;
                _companionCaptureMode = false;
                LogFile.Write("[NPC-SCREENSHOT] All meshes captured!");
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: DONE!");
            }
        }

        private void SkipCurrentMesh()
        {
            // Drops any remaining direction of the current mesh; for example, a failure after dir1
            // was saved leaves that mesh without a dir7 file.
            _currentDir = CaptureDirection.Dir1;
            _npcScreenshotIndex++;
            _npcScreenshotWaitFrames = 0;
            _npcScreenshotState = NpcScreenshotState.LoadingModel;

            if (_npcScreenshotIndex >= (_npcMeshIds?.Count ?? 0))
            {
                _lastCaptureWasCompanion = false;
                _npcScreenshotState = NpcScreenshotState.Done;
                _companionCaptureMode = false;
                LogFile.Write("[NPC-SCREENSHOT] All meshes captured!");
                UI.DebugConsole.Instance.Log("NPC Screenshot Mode: DONE!");
            }
        }

        /// <summary>
        /// Advances to the next direction for the current companion mesh.
        /// After 8 dirs, advances to the next mesh.
        /// </summary>
        private void AdvanceToNextCompanionDir()
        {
            // For example, with 8 directions, saving direction index 7 wraps to 0 and moves on to
            // the next mesh.
            _companionDirIndex++;
            _npcScreenshotWaitFrames = 0;

            if (_companionDirIndex >= CompanionCaptureDirs.Length)
            {
                _companionDirIndex = 0;
                _npcScreenshotIndex++;
            }

            if (_npcScreenshotIndex >= (_npcMeshIds?.Count ?? 0))
            {
                // Marks the finished run as a companion run.
                _lastCaptureWasCompanion = true;
                _npcScreenshotState = NpcScreenshotState.Done;
                _companionCaptureMode = false;
                LogFile.Write("[COMPANION-SCREENSHOT] All companion meshes captured!");
                UI.DebugConsole.Instance.Log("Companion Capture: DONE — all meshes captured!");
            }
            else
            {
                _npcScreenshotState = NpcScreenshotState.LoadingModel;
            }
        }

        /// <summary>
        /// Skips the current companion mesh entirely (model missing) and advances to
        /// the next mesh, resetting the direction index.
        /// </summary>
        private void SkipCurrentCompanionMesh()
        {
            // Mesh 0 is used only for the log line when the index is already past the list end.
            int meshId = _npcMeshIds != null && _npcScreenshotIndex < _npcMeshIds.Count
                ? _npcMeshIds[_npcScreenshotIndex] : 0;
            LogFile.Write($"[COMPANION-SCREENSHOT] Skipping entire mesh {meshId}");
            // Resets the direction index so the next mesh starts from its first direction.
            _companionDirIndex = 0;
            _npcScreenshotIndex++;
            _npcScreenshotWaitFrames = 0;

            if (_npcScreenshotIndex >= (_npcMeshIds?.Count ?? 0))
            {
                _lastCaptureWasCompanion = true;
                _npcScreenshotState = NpcScreenshotState.Done;
                _companionCaptureMode = false;
                LogFile.Write("[COMPANION-SCREENSHOT] All companion meshes captured!");
                UI.DebugConsole.Instance.Log("Companion Capture: DONE!");
            }
            else
            {
                _npcScreenshotState = NpcScreenshotState.LoadingModel;
            }
        }
    }
}
