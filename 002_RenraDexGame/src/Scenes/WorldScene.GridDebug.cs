/*
 * Runs three per-frame tasks for the world scene: a multi-frame offline capture of the default
 * live-character draw route, a poll that commits a map prepared in the background, and a draggable
 * mesh browser panel with a searchable list and a rotating 3D preview. The capture waits until the
 * preview players have been drawn, samples frame timings for three seconds, arms snapshot-on-draw
 * for one frame, then saves a screenshot and snapshots, and on a later frame writes a JSON report.
 * The mesh browser shares state through fields: InitializeMeshViewer fills the sorted entries,
 * ApplyMeshViewerFilter rebuilds the filtered list, the mouse and keyboard handlers change the
 * selection and preview mesh ID, and RenderMeshViewerPreview loads the model through
 * EnsureMeshViewerModelLoaded and draws it into a private render target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes;

public partial class WorldScene
{
    /// <summary>
    /// Acts as a frame-by-frame state machine. Probe modes are checked first and take over
    /// entirely. Otherwise it waits for readiness, samples timings, captures the screenshot and
    /// snapshots, removes the second instance, and writes the report on a later call, after which
    /// the guard makes every call a no-op.
    /// </summary>
    private void CaptureQualarexDefaultFrame(GameTime gameTime, double sceneDrawCpuMs)
    {
        if (UseQualarexActionsProbe)
        {
            CaptureQualarexActionsProbe(gameTime, sceneDrawCpuMs);
            return;
        }

        if (QualarexLocalPreviewOptions.ClothOptionsProbe)
        {
            CaptureQualarexClothOptionsProbe(gameTime);
            return;
        }

        if (QualarexLocalPreviewOptions.ClothProbe)
        {
            CaptureQualarexClothProbe(gameTime, sceneDrawCpuMs);
            return;
        }

        // Reaching this point needs offline mode, capture enabled, no capture done yet and a
        // preview player; once _qualarexDefaultCaptured is set, every later frame returns here.
        if (!_qualarexOffline || !QualarexLocalPreviewOptions.Capture || _qualarexDefaultCaptured || _qualarexLocalPreviewPlayer == null) return;

        // A set capture path means the screenshot was taken on an earlier frame, so this call only
        // writes the report. removedUidAfterRebind is true when no instance was removed or when
        // the removed UID is no longer in _liveQualarexUids.
        if (_qualarexDefaultCapturePath != null)
        {
            var report = new
            {
                scenario = "production-default-route",
                capturedUtc = DateTime.UtcNow,
                faded = QualarexLocalPreviewOptions.Faded,
                localOnly = _networkManager.IsLocalOnly,
                connected = _networkManager.IsConnected,
                instances = _qualarexDefaultCapturedSnapshots,
                rebindSnapshot = _qualarexDefaultRemovedUid.HasValue
                    ? (object)_characterModelManager?.GetLiveQualarex3DSnapshot(_qualarexDefaultRemovedUid.Value)
                    : null,
                removedUid = _qualarexDefaultRemovedUid,
                removedUidAfterRebind = !_qualarexDefaultRemovedUid.HasValue ||
                    !_liveQualarexUids.Contains(_qualarexDefaultRemovedUid.Value),
                actionCounts = _qualarexDefaultDrawCounts,
                frameMs = SummarizeQualarexFrameTimes(_qualarexDefaultFrameMs),
                drawCpuMs = SummarizeQualarexFrameTimes(_qualarexDefaultDrawMs),
                productionPath = "WorldScene.TryDrawLiveQualarexDefault -> CharacterModelManager.DrawLiveQualarex3D",
                screenshot = "default.png",
                boundary = "Offline private Players use the production UID route; server state is never altered."
            };
            // The report is written into the same timestamped folder as default.png.
            File.WriteAllText(Path.Combine(_qualarexDefaultCapturePath, "default-report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            // The flag is set before the optional exit so that any later frame returns at the
            // guard above.
            _qualarexDefaultCaptured = true;
            LogFile.Write("[QualarexDefaultTest] CAPTURE_COMPLETE " + _qualarexDefaultCapturePath);
            if (QualarexLocalPreviewOptions.ExitAfterCapture) Game.Exit();
            return;
        }

        // Holds the one or two players the capture waits on; the second is included only while it
        // has not yet been removed.
        var the3Puppet = new List<Player> { _qualarexLocalPreviewPlayer };
        if (_qualarexDefaultSecond != null) the3Puppet.Add(_qualarexDefaultSecond);
        // Readiness needs the manager to report ready and every listed UID to be in this frame's
        // drawn set; a null manager makes this false.
        var ready = _characterModelManager?.IsLiveQualarex3DReady == true &&
            the3Puppet.All(player => _qualarexDefaultDrawnThisFrame.Contains(player.UID));
        if (!ready)
        {
            // Reset stops and zeroes the clock, so any frame that is not ready restarts the
            // three-second window from zero.
            _qualarexDefaultReadyClock.Reset();
            // Once the wait clock reaches 60 seconds, the capture proceeds even though the players
            // are not ready, so snapshots can then show Drawn as false.
            if (_qualarexDefaultWaitClock.Elapsed.TotalSeconds < 60.0) return;
        }
        else
        {
            if (!_qualarexDefaultReadyClock.IsRunning) _qualarexDefaultReadyClock.Start();
            // Timing samples are added only on ready frames, and resetting the ready clock does
            // not clear them.
            _qualarexDefaultFrameMs.Add(gameTime.ElapsedGameTime.TotalMilliseconds);
            _qualarexDefaultDrawMs.Add(sceneDrawCpuMs);
            if (_qualarexDefaultReadyClock.Elapsed.TotalSeconds < 3.0) return;
            // On the first frame past three seconds the flag is armed and the method returns, so
            // at least one more frame is drawn with it set before snapshots are read.
            if (!_qualarexDefaultCaptureSnapshotsOnDraw)
            {
                _qualarexDefaultCaptureSnapshotsOnDraw = true;
                return;
            }
        }

        // The folder sits under qa next to the executable and is named with the UTC time down to
        // the second.
        _qualarexDefaultCapturePath = Path.Combine(AppContext.BaseDirectory, "qa", "qualarex-default-" +
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(_qualarexDefaultCapturePath);
        // For each player, Frame prefers the snapshot recorded during drawing and otherwise asks
        // the manager directly. DefaultAlpha is null when no draw alpha was recorded.
        _qualarexDefaultCapturedSnapshots = the3Puppet.Select(p => (object)new
        {
            p.UID, p.Name, p.IsMoving, MoveSpeed = p.MoveSpeed,
            Direction = p.Direction, p.IsCompanion,
            MasterUid = p.CivilianMasterUID,
            DefaultAlpha = _qualarexDefaultDrawAlpha.TryGetValue(p.UID, out var alpha) ? alpha : (float?)null,
            StateClass = ResolveLiveQualarexState(p.IsMoving, p.MoveSpeed),
            Drawn = _qualarexDefaultDrawnThisFrame.Contains(p.UID),
            Frame = _qualarexDefaultDrawSnapshots.TryGetValue(p.UID, out var snapshot)
                ? snapshot
                : _characterModelManager?.GetLiveQualarex3DSnapshot(p.UID)
        }).ToArray();
        var viewport = Game.GraphicsDevice;
        var width = viewport.PresentationParameters.BackBufferWidth;
        var height = viewport.PresentationParameters.BackBufferHeight;
        // checked makes an oversized buffer throw instead of wrapping; for example, 1920 by 1080
        // gives 2,073,600 colours.
        var pixels = new Color[checked(width * height)];
        viewport.GetBackBufferData(pixels);
        // Both the temporary texture and the file stream are disposed when the block ends.
        using (var texture = new Texture2D(viewport, width, height))
        using (var stream = File.Create(Path.Combine(_qualarexDefaultCapturePath, "default.png")))
        {
            texture.SetData(pixels);
            texture.SaveAsPng(stream, width, height);
        }
        _qualarexDefaultCaptureSnapshotsOnDraw = false;
        // The second instance is removed only after the screenshot. Its UID is kept so that the
        // report, written on a later frame, can check whether it is still live.
        if (_qualarexDefaultSecond != null)
        {
            _qualarexDefaultRemovedUid = _qualarexDefaultSecond.UID;
            RemoveLiveQualarexInstance(_qualarexDefaultSecond.UID);
            _qualarexDefaultSecond = null;
        }
    }

    /// <summary>
    /// Polls without blocking each frame; TryCompleteMapPreparation returning false means
    /// preparation is still running, so nothing happens until it finishes.
    /// </summary>
    private void PollPreparedMap()
    {
        if (!_preparedMapSetupPending || _mapLoader == null) return;
        if (!_mapLoader.TryCompleteMapPreparation(out var success, out var error)) return;

        // The pending flag is cleared before the commit, so a failing commit is never retried by
        // later polls.
        _preparedMapSetupPending = false;
        using var commitTiming = FrameDiagnostics.Measure("MapCommit");
        // The commit runs on both success and failure, with the outcome passed in; the error is
        // only logged afterwards.
        CompletePreparedMapSetup(_preparedMapSetupId, success);
        if (!success)
        {
            LogFile.Write($"[WorldScene] Map {_preparedMapSetupId} preparation failed: {error}");
            DebugConsole.Instance.LogError($"Could not load map {_preparedMapSetupId}: {error}");
        }
    }

    /// <summary>
    /// Gets the expected height of the mesh viewer window. It is constant for all UI
    /// states so hovering or scrolling cannot resize/relocate the debug window.
    /// </summary>
    private int GetMeshViewerHeight()
    {
        // The panel is a vertical stack of title, filter, list, preview, info, stats and button
        // rows, each followed by an 8 px gap. The fixed rows add up to 118 px and the seven gaps
        // to 56 px, plus the list and preview heights. HandleMeshViewerInput computes its hit
        // areas with the same stacking.
        int titleHeight = 28;
        int filterHeight = 26;
        int listHeight = MeshViewerVisibleItems * MeshViewerItemHeight;
        int infoHeight = 18;
        int statsHeight = 18;
        int buttonHeight = 28;
        return titleHeight + 8 + filterHeight + 8 + listHeight + 8 + MeshViewerPreviewSize + 8 + infoHeight + 8 + statsHeight + 8 + buttonHeight + 8;
    }

    /// <summary>
    /// Initializes or refreshes the mesh entries from the ResourceManager.
    /// </summary>
    private void InitializeMeshViewer()
    {
        // Once entries exist, later calls return at once, so the list is built a single time.
        if (_meshViewerEntries != null) return;

        var meshDict = _characterModelManager?.ResourceManager?.AllMeshIdPaths;
        // With no meshes, both lists become empty and the filter is not applied, so scroll and
        // selection keep their values.
        if (meshDict == null || meshDict.Count == 0)
        {
            _meshViewerEntries = new List<KeyValuePair<int, string>>();
            _meshViewerFiltered = new List<KeyValuePair<int, string>>();
            return;
        }

        _meshViewerEntries = new List<KeyValuePair<int, string>>(meshDict);
        // Entries are ordered by ascending mesh ID, so list rows and Prev/Next follow ID order.
        _meshViewerEntries.Sort((a, b) => a.Key.CompareTo(b.Key));
        ApplyMeshViewerFilter();
    }

    /// <summary>
    /// Applies the current filter text to the entries list.
    /// </summary>
    private void ApplyMeshViewerFilter()
    {
        if (_meshViewerEntries == null)
        {
            _meshViewerFiltered = new List<KeyValuePair<int, string>>();
            return;
        }

        // An empty filter copies every entry into the filtered list.
        if (string.IsNullOrEmpty(_meshViewerFilterText))
        {
            _meshViewerFiltered = new List<KeyValuePair<int, string>>(_meshViewerEntries);
        }
        else
        {
            _meshViewerFiltered = new List<KeyValuePair<int, string>>();
            string filter = _meshViewerFilterText;
            // Matching is a case-insensitive substring test; for example, the filter "12" matches
            // IDs 12, 120 and 3120, and any path containing "12".
            foreach (var entry in _meshViewerEntries)
            {
                // Match by mesh ID (as string) or by file path
                if (entry.Key.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    entry.Value.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    _meshViewerFiltered.Add(entry);
                }
            }
        }

        // Reset scroll when filtering
        _meshViewerScrollOffset = 0;
        // The selection is an index into the filtered list, so it is cleared only when it falls
        // past the end. A surviving index may now point at a different entry, while the preview
        // mesh ID stays unchanged.
        if (_meshViewerSelectedIndex >= (_meshViewerFiltered?.Count ?? 0))
        {
            _meshViewerSelectedIndex = -1;
        }
    }

    /// <summary>
    /// Checks if the mouse is over the mesh viewer panel.
    /// </summary>
    private bool IsMouseOverMeshViewer(int mouseX, int mouseY)
    {
        if (!_showMeshViewer) return false;
        int height = GetMeshViewerHeight();
        // All four bounds are inclusive, so a point on the panel's right or bottom edge counts as
        // inside.
        return mouseX >= _meshViewerX && mouseX <= _meshViewerX + MeshViewerWidth &&
               mouseY >= _meshViewerY && mouseY <= _meshViewerY + height;
    }

    /// <summary>
    /// Handles mouse input for the mesh viewer (dragging, list selection, scrolling, buttons).
    /// </summary>
    private void HandleMeshViewerInput(MouseState mouseState, MouseState previousMouseState)
    {
        if (!_showMeshViewer) return;

        int mouseX = mouseState.X;
        int mouseY = mouseState.Y;

        // Handle dragging
        if (_meshViewerDragging)
        {
            // While a drag is active, every other input is ignored; the panel follows the mouse
            // minus the grab offset until the left button is released.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                _meshViewerX = mouseX - _meshViewerDragOffsetX;
                _meshViewerY = mouseY - _meshViewerDragOffsetY;
            }
            else
            {
                _meshViewerDragging = false;
            }
            return;
        }

        // Input outside the panel is ignored entirely, so clicking elsewhere does not clear the
        // filter focus.
        if (!IsMouseOverMeshViewer(mouseX, mouseY)) return;

        int panelX = _meshViewerX;
        int panelY = _meshViewerY;
        int innerX = panelX + 8;
        int innerW = MeshViewerWidth - 16;

        // Each click test below requires the button to be pressed now and released on the previous
        // frame, so a held button acts only once.
        int titleBarHeight = 28;

        // Title bar drag start
        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released &&
            mouseX >= panelX && mouseX <= panelX + MeshViewerWidth &&
            mouseY >= panelY && mouseY <= panelY + titleBarHeight)
        {
            _meshViewerDragging = true;
            // The grab offset keeps the panel fixed under the cursor; for example, with the panel
            // at x 100 and a click at 130, the offset is 30, and moving the mouse to 200 puts the
            // panel at 170.
            _meshViewerDragOffsetX = mouseX - panelX;
            _meshViewerDragOffsetY = mouseY - panelY;
            return;
        }

        // Filter box click
        int filterStartY = panelY + titleBarHeight + 8;
        int filterH = MeshViewerFilterHeight;
        int filterEndY = filterStartY + filterH;
        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released &&
            mouseX >= innerX && mouseX <= innerX + innerW &&
            mouseY >= filterStartY && mouseY <= filterEndY)
        {
            _meshViewerFilterFocused = true;
            return;
        }

        // List area click
        int listStartY = filterEndY + 8;
        int listH = MeshViewerVisibleItems * MeshViewerItemHeight;
        int listEndY = listStartY + listH;
        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released &&
            mouseX >= innerX && mouseX <= innerX + innerW &&
            mouseY >= listStartY && mouseY < listEndY)
        {
            _meshViewerFilterFocused = false;
            // Converts the click to a row; for example, with 20 px rows, a click 45 px below the
            // list top gives row 2, and with scroll offset 10 that selects entry 12.
            int clickedRowInList = (mouseY - listStartY) / MeshViewerItemHeight;
            int entryIndex = _meshViewerScrollOffset + clickedRowInList;
            // Clicks on empty rows past the end of the filtered list change nothing but still
            // clear focus.
            if (_meshViewerFiltered != null && entryIndex >= 0 && entryIndex < _meshViewerFiltered.Count)
            {
                _meshViewerSelectedIndex = entryIndex;
                _meshViewerPreviewMeshId = _meshViewerFiltered[entryIndex].Key;
            }
            return;
        }

        // List scrolling
        int delta = mouseState.ScrollWheelValue - previousMouseState.ScrollWheelValue;
        // The wheel scrolls only while the pointer is over the list rows, and the offset is
        // clamped so the last page stays full.
        if (delta != 0 && mouseY >= listStartY && mouseY < listEndY)
        {
            int maxOffset = Math.Max(0, (_meshViewerFiltered?.Count ?? 0) - MeshViewerVisibleItems);
            // Integer division by 120 gives whole notches; for example, a delta of -240 moves the
            // offset down 2 rows, and a delta under 120 in size does nothing.
            _meshViewerScrollOffset -= delta / 120; // Standard wheel tick
            _meshViewerScrollOffset = Math.Clamp(_meshViewerScrollOffset, 0, maxOffset);
        }

        // Buttons click
        int btnH = 28;
        // Button Y coordinate start:
        int btnYStart = filterEndY + 8 + listH + 8 + 18 + 8 + MeshViewerPreviewSize + 8 + 18 + 8;
        // The button row's top skips the list, the info row, the preview and the stats row with
        // their gaps, giving the same total as GetMeshViewerHeight.
        int btnYEnd = btnYStart + btnH;

        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released &&
            mouseY >= btnYStart && mouseY <= btnYEnd)
        {
            _meshViewerFilterFocused = false;
            // Hit zones are the rotate toggle, 110 px wide at the left, and Prev and Next, each 65
            // px wide, starting 140 and 70 px from the inner right edge. A click between them
            // falls through and only clears focus.
            int rotBtnW = 110;

            // Rotation button (left)
            if (mouseX >= innerX && mouseX <= innerX + rotBtnW)
            {
                _meshViewerAutoRotate = !_meshViewerAutoRotate;
                return;
            }

            // Prev button
            int prevBtnX = innerX + innerW - 140;
            if (mouseX >= prevBtnX && mouseX <= prevBtnX + 65)
            {
                NavigateMeshViewer(-1);
                return;
            }

            // Next button
            int nextBtnX = innerX + innerW - 70;
            if (mouseX >= nextBtnX && mouseX <= nextBtnX + 65)
            {
                NavigateMeshViewer(1);
                return;
            }
        }

        // Click outside filter box deselects focus
        if (mouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released)
        {
            _meshViewerFilterFocused = false;
        }
    }

    /// <summary>
    /// Handles keyboard input for the mesh filter textbox.
    /// </summary>
    private void HandleMeshViewerKeyboard(KeyboardState keyState, KeyboardState previousKeyState)
    {
        if (!_showMeshViewer || !_meshViewerFilterFocused) return;

        // Handle backspace
        if (keyState.IsKeyDown(Keys.Back) && !previousKeyState.IsKeyDown(Keys.Back))
        {
            // Backspace takes the whole frame: it deletes the last character, or does nothing on
            // an empty filter, and no typed keys are read that frame.
            if (_meshViewerFilterText.Length > 0)
            {
                _meshViewerFilterText = _meshViewerFilterText[..^1];
                ApplyMeshViewerFilter();
            }
            return;
        }

        // Handle letters, digits and common symbols (.), (-) and (/)
        var keys = keyState.GetPressedKeys();
        foreach (var key in keys)
        {
            if (!previousKeyState.IsKeyDown(key))
            {
                // Keys map by their enum offset, so Keys.C gives 'a' + 2 = 'c'. Shift is never
                // read, so letters are always lowercase, and any key not listed is skipped.
                char? c = null;
                if (key >= Keys.A && key <= Keys.Z)
                    c = (char)('a' + (key - Keys.A));
                else if (key >= Keys.D0 && key <= Keys.D9)
                    c = (char)('0' + (key - Keys.D0));
                else if (key == Keys.OemPeriod)
                    c = '.';
                else if (key == Keys.OemMinus)
                    c = '-';
                else if (key == Keys.OemQuestion)
                    c = '/';

                if (c.HasValue)
                {
                    _meshViewerFilterText += c.Value;
                    ApplyMeshViewerFilter();
                    break; // Only process one character per frame update
                }
            }
        }
    }

    /// <summary>
    /// Navigates the selection index in the mesh viewer list.
    /// </summary>
    private void NavigateMeshViewer(int direction)
    {
        if (_meshViewerFiltered == null || _meshViewerFiltered.Count == 0) return;

        // With nothing selected, either direction selects the first entry.
        if (_meshViewerSelectedIndex < 0)
        {
            _meshViewerSelectedIndex = 0;
        }
        else
        {
            // Clamping keeps Prev at the first entry and Next at the last entry, with no
            // wrap-around.
            _meshViewerSelectedIndex = Math.Clamp(_meshViewerSelectedIndex + direction, 0, _meshViewerFiltered.Count - 1);
        }

        _meshViewerPreviewMeshId = _meshViewerFiltered[_meshViewerSelectedIndex].Key;

        // Auto-scroll the list if navigating outside visible bounds
        if (_meshViewerSelectedIndex < _meshViewerScrollOffset)
        {
            // Scrolls just enough to show the selection; for example, with 10 visible rows and
            // offset 0, selecting index 12 sets the offset to 3, showing rows 3 through 12.
            _meshViewerScrollOffset = _meshViewerSelectedIndex;
        }
        else if (_meshViewerSelectedIndex >= _meshViewerScrollOffset + MeshViewerVisibleItems)
        {
            _meshViewerScrollOffset = _meshViewerSelectedIndex - MeshViewerVisibleItems + 1;
        }
    }

    /// <summary>
    /// Updates the mesh viewer preview orbit.
    /// </summary>
    private void UpdateMeshViewerPreview(GameTime gameTime)
    {
        if (!_showMeshViewer || !_meshViewerAutoRotate) return;

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Rotate at ~1 rad/s
        _meshViewerRotation += dt * 1.0f;
        // Subtracting one full turn keeps the angle from growing without bound; it is applied once
        // per update.
        if (_meshViewerRotation > MathHelper.TwoPi)
            _meshViewerRotation -= MathHelper.TwoPi;
    }

    /// <summary>
    /// Loads the cached mesh model for the mesh viewer preview if the mesh ID has changed.
    /// This avoids re-loading the LoadedModel every frame, which would leak/corrupt resources.
    /// </summary>
    private void EnsureMeshViewerModelLoaded()
    {
        // The cache is keyed by mesh ID. When the last load returned null, the model stays null,
        // so each call retries the load.
        if (_meshViewerPreviewMeshId == _meshViewerCachedMeshId && _meshViewerCachedModel != null)
            return;

        // Drop old cached resources
        _meshViewerCachedModel = null;
        _meshViewerCachedTexture = null;
        // The ID is recorded before loading, so a failed load still counts as the current ID while
        // the null model forces retries.
        _meshViewerCachedMeshId = _meshViewerPreviewMeshId;

        var resourceManager = _characterModelManager?.ResourceManager;
        if (resourceManager == null) return;

        _meshViewerCachedModel = resourceManager.LoadModelByMeshPath(_meshViewerPreviewMeshId);
        if (_meshViewerCachedModel == null) return;

        int textureId = resourceManager.FindTextureIdForMesh(_meshViewerPreviewMeshId);
        // Only a positive texture ID is loaded; otherwise the cached texture stays null and the
        // model is drawn without one.
        if (textureId > 0)
        {
            _meshViewerCachedTexture = resourceManager.LoadTextureById(textureId);
        }
    }

    /// <summary>
    /// Renders the mesh viewer's 3D preview into its RenderTarget.
    /// Called during the popup render pipeline before drawing the UI popup.
    /// </summary>
    private void RenderMeshViewerPreview()
    {
        // A mesh ID of zero or less means nothing is selected. Once the disabled flag is set,
        // every later call returns here.
        if (!_showMeshViewer || _meshViewerPreviewMeshId <= 0 || _characterModelManager == null) return;
        if (_meshViewerPreviewDisabled) return;

        // Ensure the model and texture are loaded and cached BEFORE we save graphics state.
        EnsureMeshViewerModelLoaded();
        // The model is loaded before any device state is saved, so a failed load returns without
        // touching the device.
        if (_meshViewerCachedModel == null) return;

        var device = Game.GraphicsDevice;
        var renderer = _characterModelManager.Renderer;

        // Graphics device state and renderer state to restore afterwards
        RenderTargetBinding[] previousRenderTargets = null;
        Viewport previousViewport = default;
        BlendState previousBlend = null;
        DepthStencilState previousDepth = null;
        RasterizerState previousRaster = null;
        SamplerState previousSampler = null;
        Rectangle previousScissor = default;

        Matrix? previousView = null;
        Matrix? previousProjection = null;

        // stateChanged becomes true only after every value is saved, so if a save throws, the
        // finally block restores nothing, and the device has not been changed yet.
        bool stateChanged = false;
        try
        {
            // Save the backbuffer bindings before changing anything!
            // MonoGame's RenderTargetBinding includes RenderTarget + ArraySlice + etc
            previousRenderTargets = device.GetRenderTargets();
            previousViewport = device.Viewport;
            previousBlend = device.BlendState;
            previousDepth = device.DepthStencilState;
            previousRaster = device.RasterizerState;
            previousSampler = device.SamplerStates[0];
            previousScissor = device.ScissorRectangle;

            if (renderer != null)
            {
                previousView = renderer.View;
                previousProjection = renderer.Projection;
            }

            stateChanged = true;

            // Create or recreate the render target if needed
            if (_meshViewerPreviewRT == null ||
                _meshViewerPreviewRT.IsDisposed ||
                _meshViewerPreviewRT.Width != MeshViewerPreviewSize ||
                _meshViewerPreviewRT.Height != MeshViewerPreviewSize)
            {
                // The target is rebuilt when it is missing, disposed or the wrong size; the old
                // one is disposed first.
                _meshViewerPreviewRT?.Dispose();
                _meshViewerPreviewRT = new RenderTarget2D(
                    device,
                    MeshViewerPreviewSize,
                    MeshViewerPreviewSize,
                    mipMap: false,
                    SurfaceFormat.Color,
                    DepthFormat.Depth24,
                    preferredMultiSampleCount: 0,
                    RenderTargetUsage.DiscardContents);
            }

            // Bind the render target
            device.SetRenderTarget(_meshViewerPreviewRT);
            // The viewport is matched to the square target, so drawing covers the whole preview.
            device.Viewport = new Viewport(0, 0, MeshViewerPreviewSize, MeshViewerPreviewSize);
            device.Clear(new Color(20, 20, 30));

            // Configure the camera to look at the model
            var model = _meshViewerCachedModel;
            var size = model.BoundsSize;
            var center = model.BoundsCenter;

            // Modern-format models are scaled by 100. For example, bounds of 1.5 by 2 by 0.8 give
            // size_val 200, a view size of 280 and the eye at z 400.
            float scaleMul = model.SourceFormat == ModelSourceFormat.Modern ? 100.0f : 1.0f;
            float size_val = Math.Max(size.X, Math.Max(size.Y, size.Z)) * scaleMul;
            // Tiny or empty bounds fall back to 300 so the camera never sits on top of the model.
            if (size_val < 1.0f) size_val = 300.0f;
            float viewSize = size_val * 1.4f;

            // The camera's height follows the bounds centre, but its x stays 0, so horizontally
            // the view is centred on the model's origin rather than on its bounds.
            float heightY = center.Y * scaleMul;
            var eyePos = new Vector3(0, heightY, size_val * 2.0f);
            var targetPos = new Vector3(0, heightY, 0);

            // The eye sits at twice the largest extent, so with the example above, z 400 lies well
            // inside the 0.1 to 2000 depth range.
            renderer.SetOrthographicCamera(viewSize, viewSize, eyePos, targetPos, 0.1f, 2000.0f);
            renderer.Begin();

            // Scaling is applied before the Y rotation, so the model spins about its own origin at
            // preview scale.
            Matrix transform = Matrix.CreateScale(scaleMul) * Matrix.CreateRotationY(_meshViewerRotation);

            renderer.DrawModel(model, transform, _meshViewerCachedTexture, true, null, false, null, 1f, true, false);
        }
        catch (Exception ex)
        {
            // Any drawing error disables the preview for all later calls instead of failing again
            // every frame.
            _meshViewerPreviewDisabled = true;
            LogFile.Write("[MeshViewer] Preview rendering DISABLED due to error: " + ex.Message);
        }
        finally
        {
            // Always restore original graphics state if we changed it, never leaving device in a broken state
            if (stateChanged)
            {
                try
                {
                    // Empty saved bindings mean the back buffer was bound, which
                    // SetRenderTarget(null) restores.
                    if (previousRenderTargets == null || previousRenderTargets.Length == 0)
                    {
                        device.SetRenderTarget(null);
                    }
                    else
                    {
                        device.SetRenderTargets(previousRenderTargets);
                    }
                    device.Viewport = previousViewport;
                    // Null saved states are replaced with stock states rather than assigned as
                    // null.
                    device.BlendState = previousBlend ?? BlendState.AlphaBlend;
                    device.DepthStencilState = previousDepth ?? DepthStencilState.Default;
                    device.RasterizerState = previousRaster ?? RasterizerState.CullCounterClockwise;
                    device.SamplerStates[0] = previousSampler ?? SamplerState.LinearClamp;
                    device.ScissorRectangle = previousScissor;

                    // The camera is restored only when the renderer existed and both matrices were
                    // saved.
                    if (renderer != null && previousView.HasValue && previousProjection.HasValue)
                    {
                        renderer.SetViewProjection(previousView.Value, previousProjection.Value);
                    }
                }
                catch (Exception ex)
                {
                    // A failure during restoration also disables the preview, so the
                    // save-and-restore cycle does not run again.
                    _meshViewerPreviewDisabled = true;
                    LogFile.Write("[MeshViewer] Preview DISABLED - state restoration failed: " + ex.Message);
                }
            }
        }
    }
}
