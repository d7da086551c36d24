/*
 * This partial WorldScene code covers several related jobs. It draws the character status preview
 * with the local player's modern appearance. It runs the modern-appearance admission failure
 * screen (retry, return to login, loading text) and asks once for a content update. It caches
 * monster screen rectangles for mouse hit-testing and combat targeting. It also runs a debug mode
 * that renders every monster mesh to a PNG. That mode is a small state machine:
 * StartMonsterScreenshotMode builds the sorted mesh list, UpdateMonsterScreenshotMode counts
 * frames per mesh and skips after a timeout, and DrawMonsterScreenshotCapture renders, saves and
 * advances through AdvanceToNextMonsterMesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Modern;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;
using RenraDex.Game.Updates;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Viewport_ = Microsoft.Xna.Framework.Graphics.Viewport;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.Scenes
{
    /// <summary>
    /// The main world scene where the player exists.
    /// Renders the game world as viewed from above (2.5D style).
    /// </summary>
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Returns false when modern rendering is not set up, there is no local player, the
        /// preview's body has no entry in the modern registry, or the preview is transformed, so
        /// the modern path draws nothing. Otherwise it draws and returns true.
        /// </summary>
        private bool TryDrawModernStatusPreview(Player preview)
        {
            if (_modernPlayers == null || _characterModelManager == null
                || _worldState.LocalPlayer == null
                || !_modernPlayers.Registry.Bodies.Any(body => body.LegacyBody == preview.Body)
                || preview.TransformationID != 0)
            {
                return false;
            }
            // The appearance is looked up by the local player's UID, not the preview's, so the
            // preview shows what the local player currently wears.
            var source = _modernAppearances.Get(_worldState.LocalPlayer!.UID);
            // The snapshot is rebuilt only when the source is a different object, so the same copy
            // is reused on every frame until the appearance changes. It copies every field of the
            // source but puts in the preview's UID as the owner.
            if (source != null && !ReferenceEquals(source, _statusPreviewSource))
            {
                _statusPreviewSource = source;
                _statusPreviewAppearance = new ModernAppearanceSnapshot(source.Epoch, preview.UID,
                    source.Incarnation, source.Revision, source.CatalogRevision, source.LegacyBody, source.Hair,
                    source.Transformation, source.BodyAssetId, source.BodyRevision, source.BodyProfile, source.Items);
            }
            if (source != null && _statusPreviewAppearance != null)
            {
                // The numeric arguments match those of the awaiting branch below, so both paths
                // place the preview the same way.
                _modernPlayers.TryDraw(preview, _statusPreviewAppearance, _characterModelManager.Renderer,
                    Vector3.Zero, 0f, 1f, 0f, 1, preview.UID, null);
            }
            else
            {
                // Reached when no appearance has arrived for the local player yet. The preview is
                // drawn in its awaiting-appearance form instead of being hidden.
                _modernPlayers.TryDrawAwaitingAppearance(preview, _characterModelManager.Renderer,
                    Vector3.Zero, 0f, 1f, 0f, 1, preview.UID, null);
            }
            // True also covers the placeholder case, because something modern was drawn.
            return true;
        }

        /// <summary>
        /// The loading screen and the input handler both read _modernAdmission.Failure to switch
        /// into the failure UI with its buttons.
        /// </summary>
        private void FailModernAdmission(string message)
        {
            _modernAdmission.Fail(message);
            LogFile.Write($"[ModernAppearance] World admission blocked: {message}");
        }

        /// <summary>
        /// The independent local palace mode has no session to repair, so Retry rebuilds the whole
        /// scene.
        /// </summary>
        private void RetryModernAdmission()
        {
            if (_independentPalaceLocal) { Game.SceneManager.ChangeScene(CreateIndependentPalaceLocal(Game)); return; }
            // This is read before Retry() runs, so the decision is based on the state that caused
            // the failure.
            bool protocolRetry = _modernAdmission.SessionRetryRequired || _modernProtocolFailure != null;
            _modernAdmission.Retry();
            // A protocol-level failure cannot be retried in place. The session is reset, the
            // connection dropped, and _disconnectDetected set so the scene's disconnect handling
            // takes over.
            if (protocolRetry) { ResetModernAppearanceSession(); _networkManager.Disconnect(); _disconnectDetected = true; return; }
            // If the modern player system was never created, it is built from scratch. Otherwise
            // only the bootstrap is retried if needed, and then negotiation is tried again.
            if (_modernPlayers == null) { InitializeModernAppearance(); return; }
            if (!_modernPlayers.BootstrapReady) _modernPlayers.RetryBootstrap();
            TryNegotiateModernAppearance();
        }

        /// <summary>
        /// Both buttons are 145x36, 30 px below the vertical center, with a 20 px gap around the
        /// horizontal center. On a 1280x720 viewport, Retry is at (485,390) and Login is at
        /// (650,390). Drawing and clicking share this method, so the hit areas match what is shown.
        /// </summary>
        private (Rectangle Retry, Rectangle Login) ModernAdmissionButtons()
        {
            var vp = Game.GraphicsDevice.Viewport;
            return (new Rectangle(vp.Width / 2 - 155, vp.Height / 2 + 30, 145, 36),
                new Rectangle(vp.Width / 2 + 10, vp.Height / 2 + 30, 145, 36));
        }

        private bool UpdateModernAdmissionInput()
        {
            var keys = Keyboard.GetState();
            var mouse = Mouse.GetState();
            // Edge detection compares against the previous frame's states kept in fields. A key or
            // button held down counts as a press only on the frame it goes down.
            bool click = mouse.LeftButton == ButtonState.Pressed && _modernAdmissionMouse.LeftButton != ButtonState.Pressed;
            bool enterPress = keys.IsKeyDown(Keys.Enter) && !_modernAdmissionKeys.IsKeyDown(Keys.Enter);
            bool escapePress = keys.IsKeyDown(Keys.Escape) && !_modernAdmissionKeys.IsKeyDown(Keys.Escape);
            // The previous states are stored before any early return. A key already held when the
            // failure screen appears is therefore not read as a fresh press.
            _modernAdmissionKeys = keys; _modernAdmissionMouse = mouse;
            // Returns false, leaving input to the rest of the scene, when nothing has failed or
            // the window is not focused. Returns true whenever the failure screen is handling
            // input.
            if ((_modernAdmission.Failure == null && _deferredLoadingFailure == null) || !Game.IsActive) return false;
            var (retry, login) = ModernAdmissionButtons();
            // A world loading failure offers no retry. Enter, Escape or a click on the login
            // button all return to login.
            if (_deferredLoadingFailure != null)
            {
                if (escapePress || enterPress || (click && login.Contains(mouse.Position))) ReturnToLogin();
                return true;
            }
            // Escape is checked first, so if Escape and Enter are pressed on the same frame, the
            // player returns to login.
            if (escapePress || (click && login.Contains(mouse.Position))) ReturnToLogin();
            else if (enterPress || (click && retry.Contains(mouse.Position))) RetryModernAdmission();
            return true;
        }

        private void DrawModernLoading(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // The screen is cleared to black, then the curtain transition (if active) is drawn
            // underneath the text.
            Game.GraphicsDevice.Clear(Color.Black);
            if (_curtainActive) DrawCurtainTransition(spriteBatch, gameTime.TotalGameTime.TotalSeconds);
            var viewport = Game.GraphicsDevice.Viewport;
            var font = Game.FontSystem.GetFont(16f);
            bool admissionFailed = _deferredLoadingFailure != null || _modernAdmission.Failure != null;
            // Priority order: world loading failure, character failure, deferred loading stages,
            // model bootstrap not ready, and finally waiting for the appearance packet.
            string mainText = _deferredLoadingFailure != null ? "World loading failed"
                : _modernAdmission.Failure != null ? "Character loading failed"
                : !_deferredLoadingComplete ? $"Loading... {_deferredLoadingStage}/{TotalLoadingStages}"
                : _modernPlayers?.BootstrapReady != true ? "Preparing character models..." : "Waiting for your character appearance...";
            spriteBatch.Begin(blendState: BlendState.AlphaBlend);
            var mainSize = font.MeasureString(mainText);
            // Failure text sits 70 px above center, above the detail line and buttons. Ordinary
            // loading text sits 50 px above the bottom edge.
            font.DrawText(spriteBatch, mainText, new System.Numerics.Vector2((viewport.Width - mainSize.X) / 2, admissionFailed ? viewport.Height / 2 - 70 : viewport.Height - 50), Color.White);
            if (admissionFailed)
            {
                var small = Game.FontSystem.GetFont(13f);
                // In local-only mode one message is used regardless of which failure occurred.
                string detail = _networkManager.IsLocalOnly ? "Local content could not be loaded. Close this preview or retry."
                    : _deferredLoadingFailure != null ? "World content could not be loaded. Return to login and try again."
                    : "Character models are not ready. Retry, or return to login to update.";
                var detailSize = small.MeasureString(detail);
                small.DrawText(spriteBatch, detail, new System.Numerics.Vector2((viewport.Width - detailSize.X) / 2, viewport.Height / 2 - 25), new Color(220, 220, 220));
                var (retry, login) = ModernAdmissionButtons();
                foreach ((Rectangle bounds, string label) in new[] { (retry, "Retry (Enter)"), (login, _networkManager.IsLocalOnly ? "Close preview (Esc)" : "Back to login (Esc)") })
                {
                    // The Retry button is not drawn for a world loading failure, matching
                    // UpdateModernAdmissionInput, which offers no retry in that case.
                    if (_deferredLoadingFailure != null && bounds == retry) continue;
                    spriteBatch.Draw(Game.Pixel, bounds, new Color(65, 52, 30));
                    var size = small.MeasureString(label);
                    small.DrawText(spriteBatch, label, new System.Numerics.Vector2(bounds.Center.X - size.X / 2, bounds.Center.Y - size.Y / 2), new Color(255, 220, 120));
                }
            }
            // The reconnect overlay is drawn after End because it is drawn separately from this
            // sprite batch.
            spriteBatch.End(); if (_reconnecting || _reconnectFailed) DrawReconnectOverlay(spriteBatch);
        }

        private void RequestModernContentUpdate()
        {
            // The flag is set before any other work, so the request runs at most once per scene,
            // even when it exits early for local-only mode.
            if (_modernUpdateChecked) return;
            _modernUpdateChecked = true;
            if (_networkManager.IsLocalOnly)
            {
                LogFile.Write("[ModernAppearance] Local preview needs content; automatic updates are disabled.");
                return;
            }
            _screenNotification?.Show("Modern character content needs an update. Restart the launcher to update.");
            // The update check runs without being awaited. The continuation reads task.Result only
            // when the task succeeded, so a faulted or cancelled check just logs "failed".
            // TaskScheduler.Default keeps the continuation off the game thread.
            if (!UpdateService.SKIP_UPDATES) _ = UpdateService.CheckForUpdatesAsync(AppContext.BaseDirectory)
                .ContinueWith(task => LogFile.Write($"[ModernAppearance] Content update check: {(task.IsCompletedSuccessfully ? task.Result.Status.ToString() : "failed")}"), TaskScheduler.Default);
        }
        #region Monster Screenshot Mode

        /// <summary>
        /// Called while drawing. Dead monsters, civilians and monsters outside the frustum (radius
        /// 5 times the model zoom) get no hit rectangle.
        /// </summary>
        private void CacheMonsterScreenBounds(Player player, Vector3 worldPosition, float rotation)
        {
            if (!player.IsMonster || player.IsDead || player.IsCivilian
                || _characterModelManager == null
                || !_characterModelManager.Renderer.IsInFrustum(worldPosition, 5f * _playerModelZoom))
            {
                return;
            }
            var virtualBounds = _characterModelManager.GetCharacterScreenBounds(
                player, worldPosition, rotation, _playerModelZoom);
            if (!virtualBounds.HasValue)
            {
                return;
            }
            // Bounds from the model manager are in viewport units and are scaled to back-buffer
            // pixels. With a 1280x720 viewport and a 1920x1080 back buffer, both scales are 1.5.
            var viewport = Game.GraphicsDevice.Viewport;
            var presentation = Game.GraphicsDevice.PresentationParameters;
            var bounds = ToNativeMonsterBounds(virtualBounds.Value,
                presentation.BackBufferWidth / (float)viewport.Width,
                presentation.BackBufferHeight / (float)viewport.Height);
            // Rectangles are appended in draw order. GetMonsterAtScreenPosition scans from the
            // end, so a monster drawn later, on top, wins the hit test.
            _monsterScreenTargets.Add((player, bounds));
        }

        /// <summary>
        /// The rectangle is widened outward (floor on left/top, ceiling on right/bottom), then
        /// padded 4 px on each side. Example: (10,20,30,40) at scale 1.5 gives left 11, top 26,
        /// right 64, bottom 94, which is the rectangle (11,26,53,68).
        /// </summary>
        private static Rectangle ToNativeMonsterBounds(Rectangle bounds, float scaleX, float scaleY)
        {
            int left = (int)MathF.Floor(bounds.Left * scaleX) - 4;
            int top = (int)MathF.Floor(bounds.Top * scaleY) - 4;
            int right = (int)MathF.Ceiling(bounds.Right * scaleX) + 4;
            int bottom = (int)MathF.Ceiling(bounds.Bottom * scaleY) + 4;
            return new Rectangle(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Finds the distinctly drawn live monster under the mouse.
        /// </summary>
        private Player? GetMonsterAtScreenPosition(int mouseX, int mouseY)
        {
            // Returns null when the map id recorded for the cached rectangles differs from the
            // current map, so rectangles from an earlier map are never hit.
            if (_monsterHoverMapId != _worldState.CurrentMapID) return null;
            for (int i = _monsterScreenTargets.Count - 1; i >= 0; i--)
            {
                (Player monster, Rectangle bounds) = _monsterScreenTargets[i];
                // The monster's state is checked again because it may have changed since caching.
                // ReferenceEquals rejects an entry whose UID now maps to a different or no player
                // object in the world state.
                if (monster.IsMonster && !monster.IsDead && !monster.IsCivilian
                    && bounds.Contains(mouseX, mouseY)
                    && ReferenceEquals(_worldState.GetPlayer(monster.UID), monster))
                {
                    return monster;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the monster under the mouse, or else a living player
        /// within 1 tile of the given tile position.
        /// Players must also be within 1 tile — you can't attack someone across the map.
        /// </summary>
        private Player? GetCombatTargetAtScreenPosition(int mouseX, int mouseY, int tileX, int tileY, bool forSkill = false)
        {
            // Check monsters first (they're the most common target)
            Player? monster = GetMonsterAtScreenPosition(mouseX, mouseY);
            // A monster under the cursor takes priority over any nearby player.
            if (monster != null) return monster;

            // Then check players (for PK), but only within 1 tile radius
            // For skills targeting living players (e.g., Westwind Orb on mentor), skip the IsDead filter
            return _worldState.Players.FirstOrDefault(p =>
                (!p.IsMonster && (!p.IsDead || forSkill)) && p.UID != _worldState.LocalPlayer?.UID
                && (!forSkill || !p.IsCivilian)
                && Math.Abs(p.X - tileX) <= 1
                && Math.Abs(p.Y - tileY) <= 1);
        }

        /// <summary>
        /// Toggles monster screenshot mode. When enabled, the client will parse all
        /// Monsters/*.ini files to collect unique mesh IDs and progressively capture
        /// a transparent PNG of each mesh in its normal idle state.
        /// </summary>
        private void StartMonsterScreenshotMode()
        {
            // A second call while a run is active cancels it. The mesh list is cleared, but the
            // output folder and its files are kept.
            if (_monsterScreenshotState != MonsterScreenshotState.Idle)
            {
                // Cancel if already running
                _monsterScreenshotState = MonsterScreenshotState.Idle;
                _monsterMeshIds = null;
                LogFile.Write("[MONSTER-SCREENSHOT] Cancelled by user");
                UI.DebugConsole.Instance.Log("Monster Screenshot Mode: CANCELLED");
                return;
            }
            // The server database is first looked for four directories above the executable, then
            // one directory above it.
            string serverDbPath = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "COServer", "ServerFileDatabase");
            if (!ContentFile.DirectoryExists(serverDbPath))
                serverDbPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "COServer", "ServerFileDatabase"));
            string monstersPath = Path.Combine(serverDbPath, "Monsters");
            if (!ContentFile.DirectoryExists(monstersPath))
            {
                LogFile.Write($"[MONSTER-SCREENSHOT] Monsters directory not found at: {monstersPath}");
                UI.DebugConsole.Instance.Log("Monster Screenshot Mode: Monsters directory not found!");
                return;
            }
            // A set is used because several monster files can share the same mesh ID, and each
            // mesh should be captured once.
            var uniqueMeshIds = new HashSet<int>();
            var iniFiles = ContentFile.GetFiles(monstersPath, "*.ini", SearchOption.TopDirectoryOnly);
            foreach (var iniFile in iniFiles)
            {
                try
                {
                    foreach (var rawLine in ContentFile.ReadAllLines(iniFile))
                    {
                        string line = rawLine.Trim();
                        // The key is matched case-insensitively with no space before the equals
                        // sign, and only the first lookface line of a file counts. "lookface= 120"
                        // gives 120. A non-numeric or non-positive value is dropped, but the loop
                        // still stops there.
                        if (line.StartsWith("lookface=", StringComparison.OrdinalIgnoreCase))
                        {
                            string lookfaceVal = line.Substring("lookface=".Length).Trim();
                            if (int.TryParse(lookfaceVal, out int meshId) && meshId > 0)
                            {
                                uniqueMeshIds.Add(meshId);
                            }
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be read is logged and skipped, and parsing continues with
                    // the remaining files.
                    LogFile.Write($"[MONSTER-SCREENSHOT] Error reading {Path.GetFileName(iniFile)}: {ex.Message}");
                }
            }
            LogFile.Write($"[MONSTER-SCREENSHOT] Parsed {iniFiles.Length} .ini files, found {uniqueMeshIds.Count} unique mesh IDs");
            if (uniqueMeshIds.Count == 0)
            {
                LogFile.Write("[MONSTER-SCREENSHOT] No mesh IDs found in Monsters/*.ini");
                UI.DebugConsole.Instance.Log("Monster Screenshot Mode: No mesh IDs found!");
                return;
            }
            // IDs are sorted ascending so capture order is the same on every run and an
            // interrupted run resumes predictably.
            _monsterMeshIds = uniqueMeshIds.OrderBy(id => id).ToList();
            _monsterScreenshotIndex = 0;
            _monsterScreenshotWaitFrames = 0;
            _monsterScreenshotState = MonsterScreenshotState.LoadingModel;
            _monsterScreenshotOutputDir = Path.Combine(AppContext.BaseDirectory, "Content", "assets", "monsterScreenshots");
            Directory.CreateDirectory(_monsterScreenshotOutputDir);
            // Skipping already-saved meshes lets a restarted run continue. If every file exists,
            // this sets the state straight to Done.
            SkipExistingMonsterScreenshots();
            LogFile.Write($"[MONSTER-SCREENSHOT] Started — {_monsterMeshIds.Count} unique mesh IDs to capture, output: {_monsterScreenshotOutputDir}");
            UI.DebugConsole.Instance.Log($"Monster Screenshot Mode: ON — {_monsterMeshIds.Count} meshes. Press button again to cancel.");
        }

        /// <summary>
        /// Moves the index past the leading run of meshes that already have a PNG and stops at the
        /// first one missing. For IDs [5,7,9] with 5.png and 9.png present, the index stops at 1
        /// (mesh 7).
        /// </summary>
        private void SkipExistingMonsterScreenshots()
        {
            if (_monsterMeshIds == null || _monsterScreenshotOutputDir == null)
            {
                return;
            }
            while (_monsterScreenshotIndex < _monsterMeshIds.Count)
            {
                string outputPath = Path.Combine(_monsterScreenshotOutputDir,
                    $"{_monsterMeshIds[_monsterScreenshotIndex]}.png");
                if (!ContentFile.Exists(outputPath))
                {
                    break;
                }
                LogFile.Write($"[MONSTER-SCREENSHOT] Skipping mesh {_monsterMeshIds[_monsterScreenshotIndex]} — already exists");
                _monsterScreenshotIndex++;
            }
            if (_monsterScreenshotIndex >= _monsterMeshIds.Count)
            {
                _monsterScreenshotState = MonsterScreenshotState.Done;
                LogFile.Write("[MONSTER-SCREENSHOT] All meshes already captured!");
                UI.DebugConsole.Instance.Log("Monster Screenshot Mode: All already captured!");
            }
        }

        /// <summary>
        /// Advances the monster screenshot capture state machine.
        /// Counts frames while the current mesh loads and skips it after a timeout,
        /// so DrawMonsterScreenshotCapture can render it to the intermediate target.
        /// </summary>
        private void UpdateMonsterScreenshotMode()
        {
            // Only LoadingModel does work. Idle and Done are resting states.
            if (_monsterScreenshotState == MonsterScreenshotState.Idle || _monsterScreenshotState == MonsterScreenshotState.Done)
            {
                return;
            }
            if (_monsterMeshIds == null || _characterModelManager == null)
            {
                return;
            }
            if (_monsterScreenshotIndex >= _monsterMeshIds.Count)
            {
                _monsterScreenshotState = MonsterScreenshotState.Done;
                LogFile.Write("[MONSTER-SCREENSHOT] All meshes captured!");
                UI.DebugConsole.Instance.Log("Monster Screenshot Mode: DONE — all meshes captured!");
                return;
            }
            if (_monsterScreenshotState == MonsterScreenshotState.LoadingModel)
            {
                // The counter goes up every frame in which DrawMonsterScreenshotCapture did not
                // manage to draw the mesh. AdvanceToNextMonsterMesh resets it to zero for each new
                // mesh.
                _monsterScreenshotWaitFrames++;
                // Safety timeout: 300 frames ≈ 5 seconds at 60fps
                if (_monsterScreenshotWaitFrames > MonsterScreenshotTimeout)
                {
                    int meshId = _monsterMeshIds[_monsterScreenshotIndex];
                    LogFile.Write($"[MONSTER-SCREENSHOT] Timeout waiting for mesh {meshId}, skipping");
                    AdvanceToNextMonsterMesh();
                }
            }
        }

        /// <summary>
        /// Draws the monster screenshot capture: renders the mesh to an intermediate
        /// render target, saves it as PNG, then advances to the next mesh.
        /// </summary>
        private void DrawMonsterScreenshotCapture()
        {
            // Called each frame. When DrawNpc reports that nothing was drawn, the index stays put
            // and the attempt repeats next frame until the update timeout skips the mesh.
            if (_monsterScreenshotState != MonsterScreenshotState.LoadingModel)
            {
                return;
            }
            if (_monsterMeshIds == null || _characterModelManager == null || _monsterScreenshotOutputDir == null)
            {
                return;
            }
            if (_monsterScreenshotIndex >= _monsterMeshIds.Count)
            {
                return;
            }
            int meshId = _monsterMeshIds[_monsterScreenshotIndex];
            var gd = Game.GraphicsDevice;
            // These hold the device and camera state from before the capture so the finally block
            // can put it back. cameraStateValid stays false if reading that state throws, and then
            // nothing is restored.
            RenderTargetBinding[]? previousTargets = null;
            Viewport_ previousViewport = default;
            BlendState? previousBlendState = null;
            DepthStencilState? previousDepthStencilState = null;
            RasterizerState? previousRasterizerState = null;
            SamplerState? previousSampler0 = null;
            Rectangle previousScissor = default;
            Matrix? previousView = null;
            Matrix? previousProjection = null;
            bool cameraStateValid = false;
            try
            {
                previousTargets = gd.GetRenderTargets();
                previousViewport = gd.Viewport;
                previousBlendState = gd.BlendState;
                previousDepthStencilState = gd.DepthStencilState;
                previousRasterizerState = gd.RasterizerState;
                previousSampler0 = gd.SamplerStates[0];
                previousScissor = gd.ScissorRectangle;
                var modelRenderer = _characterModelManager.Renderer;
                previousView = modelRenderer.View;
                previousProjection = modelRenderer.Projection;
                cameraStateValid = true;
                // The target is created lazily and reused for every mesh. PreserveContents keeps
                // the drawn pixels after the target is unbound, before GetData reads them.
                if (_monsterScreenshotRT == null || _monsterScreenshotRT.IsDisposed)
                {
                    _monsterScreenshotRT = new RenderTarget2D(gd, RenderWidth, RenderHeight, false,
                        SurfaceFormat.Color,
                        DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);
                }
                gd.SetRenderTarget(_monsterScreenshotRT);
                gd.Viewport = new Viewport_(0, 0, RenderWidth, RenderHeight);
                // A transparent clear leaves background pixels with alpha 0, which the PNG crop
                // uses to find the model's edges.
                gd.Clear(Color.Transparent);
                // With a 1280x720 target the view is 300 units tall and 300*720/1280 = 168.75
                // units in the other dimension. The camera height is 50 plus 168.75/720 of
                // 100.
                float hitHeight = 300f;
                float width = hitHeight * RenderHeight / RenderWidth;
                float cameraY = 50f + width / RenderHeight * 100f;
                // The camera sits 200 units along +Z at the same height as its target, looking
                // straight along the Z axis. For 1280x720 the height works out to about 73.44.
                var cameraPosition = new Vector3(0f, cameraY, 200f);
                var cameraTarget = new Vector3(0f, cameraY, 0f);
                _characterModelManager.SetOrthographicCamera(
                    hitHeight, width, cameraPosition, cameraTarget);
                _characterModelManager.Begin();
                bool drawn = _characterModelManager.DrawNpc(meshId, Vector3.Zero, MathF.PI, 1f,
                    true);
                if (drawn)
                {
                    // The target is unbound before its pixels are read back and saved. Advancing
                    // right after means each mesh is saved once.
                    gd.SetRenderTarget(null);
                    SaveMonsterRenderTargetToPng(_monsterScreenshotRT, meshId);
                    AdvanceToNextMonsterMesh();
                }
            }
            catch (Exception ex)
            {
                // Any exception skips the mesh instead of retrying it every frame.
                LogFile.Write($"[MONSTER-SCREENSHOT] Error capturing mesh {meshId}: {ex.Message}");
                AdvanceToNextMonsterMesh();
            }
            finally
            {
                if (cameraStateValid)
                {
                    try
                    {
                        // An empty or missing binding list means the back buffer was bound.
                        if (previousTargets == null || previousTargets.Length == 0)
                            gd.SetRenderTarget(null);
                        else
                            gd.SetRenderTargets(previousTargets);

                        gd.Viewport = previousViewport;
                        // Defaults are used if any saved state came back null.
                        gd.BlendState = previousBlendState ?? BlendState.AlphaBlend;
                        gd.DepthStencilState = previousDepthStencilState ?? DepthStencilState.Default;
                        gd.RasterizerState = previousRasterizerState ?? RasterizerState.CullCounterClockwise;
                        gd.SamplerStates[0] = previousSampler0 ?? SamplerState.LinearClamp;
                        gd.ScissorRectangle = previousScissor;

                        var modelRenderer = _characterModelManager.Renderer;
                        // This puts back the scene camera replaced by the orthographic capture
                        // camera, so world rendering later in the frame is not drawn with the
                        // capture view.
                        if (previousView.HasValue && previousProjection.HasValue)
                            modelRenderer.SetViewProjection(previousView.Value, previousProjection.Value);
                    }
                    catch (Exception ex)
                    {
                        // A failed restore is logged and swallowed so the draw loop keeps running.
                        LogFile.Write("[MONSTER-SCREENSHOT] State restoration failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a RenderTarget2D to PNG using ImageSharp, cropping it to
        /// remove empty transparent space around the rendered character/model.
        /// </summary>
        private void SaveMonsterRenderTargetToPng(RenderTarget2D renderTarget, int meshId)
        {
            if (_monsterScreenshotOutputDir == null)
            {
                return;
            }
            int width = renderTarget.Width;
            int height = renderTarget.Height;
            Color[] data = new Color[width * height];
            // The whole target is copied into a row-major array, where pixel (x,y) is at
            // y*width+x.
            renderTarget.GetData(data);
            // Find the bounding box of all non-transparent pixels
            int minX = width, minY = height, maxX = 0, maxY = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (data[y * width + x].A > 0)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            if (maxX < minX || maxY < minY)
            {
                // No file is written. The caller still advances, so this mesh is not tried again
                // in this run.
                LogFile.Write($"[MONSTER-SCREENSHOT] Mesh {meshId} — no visible pixels, skipping");
                return;
            }
            // Add 5% margin around the bounding box
            int boundsW = maxX - minX + 1;
            int boundsH = maxY - minY + 1;
            int marginX = (int)(boundsW * 0.05f);
            int marginY = (int)(boundsH * 0.05f);
            minX = Math.Max(0, minX - marginX);
            minY = Math.Max(0, minY - marginY);
            maxX = Math.Min(width - 1, maxX + marginX);
            maxY = Math.Min(height - 1, maxY + marginY);
            int cropWidth = maxX - minX + 1;
            int cropHeight = maxY - minY + 1;
            var image = new Image<Rgba32>(cropWidth, cropHeight);
            try
            {
                for (int y = 0; y < cropHeight; y++)
                {
                    for (int x = 0; x < cropWidth; x++)
                    {
                        var c = data[(minY + y) * width + (minX + x)];
                        // Channels are copied one by one from the XNA Color into ImageSharp's RGBA
                        // pixel.
                        image[x, y] = new Rgba32(c.R, c.G, c.B, c.A);
                    }
                }
                string filePath = Path.Combine(_monsterScreenshotOutputDir, $"{meshId}.png");
                // An existing file with the same mesh ID is overwritten.
                image.SaveAsPng(filePath);
                LogFile.Write($"[MONSTER-SCREENSHOT] Saved mesh {meshId} ({cropWidth}x{cropHeight}, cropped from {width}x{height}) to {filePath}");
            }
            finally
            {
                image?.Dispose();
            }
        }

        /// <summary>
        /// Advances to the next mesh in the monster screenshot queue.
        /// </summary>
        private void AdvanceToNextMonsterMesh()
        {
            // The wait counter is reset and the state stays LoadingModel, so the next mesh gets a
            // full timeout. A null list counts as empty, which ends the run.
            _monsterScreenshotIndex++;
            _monsterScreenshotWaitFrames = 0;
            _monsterScreenshotState = MonsterScreenshotState.LoadingModel;
            if (_monsterScreenshotIndex >= (_monsterMeshIds?.Count ?? 0))
            {
                _monsterScreenshotState = MonsterScreenshotState.Done;
                LogFile.Write("[MONSTER-SCREENSHOT] All meshes captured!");
                UI.DebugConsole.Instance.Log("Monster Screenshot Mode: DONE!");
            }
        }
        #endregion
    }
}
