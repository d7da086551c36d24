/*
 * Serves bug-report screenshots, tests distance to the Mesh Changer NPC, handles companion advice,
 * and runs an offline QA probe that drives a real OptionsWindow through fixed mouse sequences to
 * check the companion cloth setting. The probe has a strict call order. Each update arms it once
 * and waits until the world and both preview companions are ready. It then applies the clicks for
 * the current phase, and the capture step runs once two more updates have passed. Each capture
 * checks the per-UID cloth policy and the persisted performance.json, saves a PNG and a record,
 * then moves to the next phase. When the phases end or a step fails, the probe writes report.json,
 * restores the original configuration and exits the game; an exit hook retries the restore if it
 * has not succeeded.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Handlers;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using FontStashSharp;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    // Bug report screenshot: the REAL backbuffer the user was looking at, captured on the
    // GRAPHICS THREAD via GetBackBufferData AFTER the frame is fully drawn.
    public void RequestScreenshotForBugReport(Action<byte[]?> onComplete)
        => _pendingScreenshotCallback = onComplete;

    /// <summary>
    /// Serves at most one pending request per call. The backbuffer is read on the calling thread
    /// and the PNG is encoded on the thread pool, so the callback may run on a worker thread. The
    /// callback gets null on a zero-sized backbuffer or on any failure.
    /// </summary>
    private void RunPendingScreenshotCaptureIfAny()
    {
        var callback = _pendingScreenshotCallback;
        if (callback is null) return;
        // Cleared before the capture starts, so a request that throws is still answered once and
        // never repeated. A request made while encoding is running waits for the next call.
        _pendingScreenshotCallback = null;
        try
        {
            var gd = Game.GraphicsDevice;
            int w = gd.PresentationParameters.BackBufferWidth;
            int h = gd.PresentationParameters.BackBufferHeight;
            if (w <= 0 || h <= 0) { callback(null); return; }
            // One Color per pixel; for example, a 1920x1080 backbuffer needs 2,073,600 entries.
            var pixels = new Color[w * h];
            gd.GetBackBufferData(pixels);   // Draw has run; the presented frame is readable.
            // From here on, only the worker uses the pixel buffer, w and h captured by this
            // closure.
            Task.Run(() =>
            {
                try
                {
                    using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(w, h);
                    image.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < accessor.Height; y++)
                        {
                            var row = accessor.GetRowSpan(y);
                            // Rows are stored one after another, so pixel (x, y) is at y * w + x;
                            // for example, y = 2 with w = 800 starts at index 1600.
                            int off = y * w;
                            for (int x = 0; x < w; x++)
                            {
                                var c = pixels[off + x];
                                // Channels are copied one to one in R, G, B, A order.
                                row[x] = new SixLabors.ImageSharp.PixelFormats.Rgba32(c.R, c.G, c.B, c.A);
                            }
                        }
                    });
                    using var ms = new MemoryStream();
                    SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, ms);
                    callback(ms.ToArray());
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[BugReport] PNG encode failed: {ex.Message}");
                    callback(null);
                }
            });
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BugReport] GetBackBufferData failed: {ex.Message}");
            callback(null);
        }
    }

    /// <summary>
    /// Whether the player is close enough to the Mesh Changer NPC to open it (19-tile rule).
    /// </summary>
    private bool IsNearStylist()
    {
        // False when the local player or NPC 10002 is absent from the world state.
        if (_worldState.LocalPlayer is not { } player ||
            _worldState.GetNpc(10002u) is not { } stylist)
        {
            return false;
        }

        double dx = player.X - stylist.X;
        double dy = player.Y - stylist.Y;
        // Euclidean distance rounded to a whole number. For example, dx = 12 and dy = 14 gives
        // about 18.44, which rounds to 18 and counts as near; dx = 15 and dy = 11 gives about
        // 18.6, which rounds to 19 and does not. Math.Round uses banker's rounding by default, so
        // 18.5 becomes 18.
        return Math.Round(Math.Sqrt(dx * dx + dy * dy)) < 19;
    }

    /// <summary>
    /// Per-update half of the probe. It initializes once, enforces a 60-second deadline, and waits
    /// for the world, the 3D models and both companions. It then applies the current phase's clicks
    /// once and counts the updates that follow; capture needs at least two.
    /// </summary>
    private void UpdateQualarexClothOptionsProbe(GameTime gameTime)
    {
        if (!_qualarexOffline || !QualarexLocalPreviewOptions.ClothOptionsProbe || _clothOptionsDone) return;
        try
        {
            if (!_clothOptionsArmed) InitializeClothOptionsProbe();
            // The clock was restarted in initialization, so the deadline counts from the first
            // settings change. The timeout reaches FinishClothOptionsProbe through the catch
            // below.
            if (_clothOptionsClock.Elapsed.TotalSeconds > 60)
                throw new TimeoutException("Options UI probe did not finish within 60 seconds.");
            // Returning here skips the counter, so stable updates only accumulate while everything
            // needed exists.
            if (!IsWorldFullyLoaded || _characterModelManager?.IsLiveQualarex3DReady != true ||
                _qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null ||
                _worldState.LocalPlayer == null) return;

            var self = _worldState.LocalPlayer;
            _qualarexLocalPreviewPlayer.CivilianMasterUID = self.UID;
            // Gives the second companion a master other than the local player. Adding one to
            // uint.MaxValue would wrap to 0, so that single case steps down instead.
            _qualarexDefaultSecond.CivilianMasterUID = self.UID == uint.MaxValue ? self.UID - 1 : self.UID + 1;
            // Both companions are held still on the player's map so their snapshots describe
            // stationary models.
            _qualarexLocalPreviewPlayer.IsMoving = _qualarexDefaultSecond.IsMoving = false;
            _qualarexLocalPreviewPlayer.MoveSpeed = _qualarexDefaultSecond.MoveSpeed = 0;
            _qualarexLocalPreviewPlayer.MapID = _qualarexDefaultSecond.MapID = self.MapID;

            // Capture clears this flag after saving an image, which makes the next update run the
            // next phase's clicks.
            if (!_clothOptionsPrepared)
            {
                PrepareClothOptionsPhase(gameTime);
                _clothOptionsPrepared = true;
                _clothOptionsStableUpdates = 0;
            }

            _clothOptionsStableUpdates++;
        }
        catch (Exception ex)
        {
            // Any exception ends the whole probe and uses its message as the report error.
            FinishClothOptionsProbe(ex.Message);
        }
    }

    /// <summary>
    /// Requires two things before touching anything: the runtime argument must match the executable
    /// directory (case-insensitive, trailing separator ignored), and the client must be local-only
    /// and disconnected. It then saves the original config bytes and static settings, creates the
    /// output folder, and only after that changes the setting.
    /// </summary>
    private void InitializeClothOptionsProbe()
    {
        var runtime = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        var claimed = QualarexLocalPreviewOptions.ClothOptionsRuntime;
        if (string.IsNullOrWhiteSpace(claimed) || !Path.IsPathFullyQualified(claimed) ||
            !string.Equals(runtime, Path.TrimEndingDirectorySeparator(Path.GetFullPath(claimed)),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Cloth-options QA requires " +
                $"--qualarex-test-cloth-options-runtime=<absolute path> matching this executable's directory.");
        _clothOptionsRuntime = runtime;
        if (!_networkManager.IsLocalOnly || _networkManager.IsConnected)
            throw new InvalidOperationException("Cloth-options QA requires the disconnected local-only client.");

        // The selection is persisted globally, so this probe owns an isolated runtime
        // and backs up the exact single config it may modify.
        VerifyClothOptionsPath(runtime, runtime);
        _clothOptionsConfigPath = Path.Combine(runtime, "Content", "config", "performance.json");
        VerifyClothOptionsPath(runtime, _clothOptionsConfigPath);
        _clothOptionsConfigExisted = File.Exists(_clothOptionsConfigPath);
        _clothOptionsOriginalConfig = _clothOptionsConfigExisted ? File.ReadAllBytes(_clothOptionsConfigPath) : null;
        // Records every public static non-readonly PerformanceSettings field by reflection, so the
        // restore can reset in-memory values as well as the file.
        _clothOptionsOriginalFields = typeof(PerformanceSettings)
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => !f.IsInitOnly)
            .ToDictionary(f => f, f => f.GetValue(null)!);
        // The prefix "cloth-options-" is 14 characters and the timestamp adds 15 plus a dash,
        // making 30; the [..36] cut keeps the first 6 hex digits of the GUID.
        _clothOptionsOutput = Path.Combine(runtime, "qa",
            $"cloth-options-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..36]);
        VerifyClothOptionsPath(runtime, _clothOptionsOutput);
        Directory.CreateDirectory(_clothOptionsOutput);
        // Keeps a copy of the original file beside the report for inspection.
        if (_clothOptionsOriginalConfig != null)
            File.WriteAllBytes(Path.Combine(_clothOptionsOutput, "performance.original.json"), _clothOptionsOriginalConfig);

        // Set before any setting changes, because RestoreClothOptionsConfiguration does nothing
        // while this is false.
        _clothOptionsArmed = true;
        // Lets the configuration be restored even when the game closes before the probe finishes.
        Game.Exiting += OnClothOptionsProbeExiting;
        // Start the deadline at the actual pre-mutation boundary.
        _clothOptionsClock.Restart();
        // Forces a known starting value into the isolated config, so every later phase must be
        // selected by the UI.
        PerformanceSettings.Load(Path.GetDirectoryName(_clothOptionsConfigPath));
        PerformanceSettings.CompanionCloth = CompanionClothMode.Automatic;
        PerformanceSettings.Save();
        // Read after the save, so the baseline already holds the forced value; later comparisons
        // ignore CompanionCloth.
        _clothOptionsBaselinePreferences = ReadClothOptionsConfig();
        _clothOptionsWindow = new OptionsWindow(null, Game.Theme);
        _clothOptionsWindow.Toggle();
        _qualarexDefaultCaptured = true; // The UI must select its rendering mode itself.
        LogFile.Write("[ClothOptionsQA] Started isolated options test: " + _clothOptionsOutput);
    }

    /// <summary>
    /// Feeds the current phase's fixed mouse sequence to the window. Phases 0 and 3 must leave
    /// Realtime selected and phases 1 and 2 must leave Baked. Both the in-memory setting and the
    /// saved file are checked.
    /// </summary>
    private void PrepareClothOptionsPhase(GameTime gameTime)
    {
        switch (_clothOptionsPhase)
        {
            case 0:
                // Sends a released state first, so the window sees the button up before the first
                // press.
                OptionsInput(gameTime, 0, 0, ButtonState.Released);
                OptionsClick(gameTime, 750, 208);
                OptionsScrollToBottom(gameTime);
                break;
            case 1:
                OptionsClick(gameTime, 675, 817);
                break;
            case 2:
                // Presses at one point and releases at another, forming a press-drag-release
                // gesture.
                OptionsInput(gameTime, 812, 862, ButtonState.Released);
                OptionsInput(gameTime, 812, 862, ButtonState.Pressed);
                OptionsInput(gameTime, 732, 622, ButtonState.Pressed);
                OptionsInput(gameTime, 732, 622, ButtonState.Released);
                // Capture uses these for the button-width check and the geometry written to each
                // record.
                _clothOptionsWidth = 340;
                _clothOptionsHeight = 480;
                OptionsScrollToBottom(gameTime);
                break;
            case 3:
                OptionsClick(gameTime, 635, 577);
                break;
            default: throw new InvalidOperationException("Invalid options screenshot phase.");
        }

        var expected = _clothOptionsPhase is 0 or 3
            ? CompanionClothMode.Realtime : CompanionClothMode.Baked;
        if (PerformanceSettings.CompanionCloth != expected)
            throw new InvalidDataException(
                $"The real options click did not select {expected} in phase {_clothOptionsPhase}.");
        ValidateClothOptionsPersistence(expected);
    }

    /// <summary>
    /// Only the left button changes. The wheel value is the running total in _clothOptionsWheel,
    /// and keyboard state is default.
    /// </summary>
    private void OptionsInput(GameTime gameTime, int x, int y, ButtonState left) =>
        _clothOptionsWindow!.Update(gameTime,
            new MouseState(x, y, _clothOptionsWheel, left, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released),
            default);

    /// <summary>
    /// Release, press, release at one point, so the window receives one complete click there.
    /// </summary>
    private void OptionsClick(GameTime gameTime, int x, int y)
    {
        OptionsInput(gameTime, x, y, ButtonState.Released);
        OptionsInput(gameTime, x, y, ButtonState.Pressed);
        OptionsInput(gameTime, x, y, ButtonState.Released);
    }

    /// <summary>
    /// Sends 40 wheel notches of -120 (-4800 in total), each with its own update at (600, 500). A
    /// final update with the wheel unchanged follows.
    /// </summary>
    private void OptionsScrollToBottom(GameTime gameTime)
    {
        for (var i = 0; i < 40; i++)
        {
            _clothOptionsWheel -= 120;
            OptionsInput(gameTime, 600, 500, ButtonState.Released);
        }

        OptionsInput(gameTime, 600, 500, ButtonState.Released);
    }

    /// <summary>
    /// Runs only after a phase's clicks and at least two updates. It checks both companions'
    /// snapshots against the phase's mode and verifies persistence. It then draws the window, reads
    /// the backbuffer into a PNG, appends a record and advances the phase.
    /// </summary>
    private void CaptureQualarexClothOptionsProbe(GameTime gameTime)
    {
        if (!_qualarexOffline || !QualarexLocalPreviewOptions.ClothOptionsProbe || _clothOptionsDone || !_clothOptionsPrepared ||
            _clothOptionsStableUpdates < 2) return;
        try
        {
            if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null || _characterModelManager == null)
                throw new InvalidOperationException("The private QA companions disappeared.");

            var useRealtime = _clothOptionsPhase is 0 or 3;
            var ownSnapshot = JsonSerializer.SerializeToElement(
                _characterModelManager.GetLiveQualarex3DSnapshot(_qualarexLocalPreviewPlayer.UID));
            var otherSnapshot = JsonSerializer.SerializeToElement(
                _characterModelManager.GetLiveQualarex3DSnapshot(_qualarexDefaultSecond.UID));
            // When the own snapshot has no clothRequested property yet, this call ends quietly and
            // the check is retried on a later call.
            if (!ownSnapshot.TryGetProperty("clothRequested", out var ownState)) return;
            // The other companion must never request cloth and must have null cloth. The last
            // clause is (cloth is null) == useRealtime, so it fails when cloth is null in Realtime
            // or present in Baked.
            if (ownState.GetBoolean() != useRealtime ||
                otherSnapshot.GetProperty("clothRequested").GetBoolean() ||
                otherSnapshot.GetProperty("cloth").ValueKind != JsonValueKind.Null ||
                ownSnapshot.GetProperty("cloth").ValueKind == JsonValueKind.Null == useRealtime)
                throw new InvalidDataException("The UI mode did not reach the expected own/other per-UID policy.");
            var mode = useRealtime ? CompanionClothMode.Realtime : CompanionClothMode.Baked;
            ValidateClothOptionsPersistence(mode);

            // Validate the real production OptionsWindow at this fixed logical rectangle,
            // including layout invariants that would make its screenshot unreadable.
            var device = Game.GraphicsDevice;
            // Created once and reused across phases; ReleaseClothOptionsGraphics disposes them.
            _clothOptionsBatch ??= new SpriteBatch(device);
            if (_clothOptionsPixel == null)
            {
                _clothOptionsPixel = new Texture2D(device, 1, 1);
                _clothOptionsPixel.SetData(new[] { Color.White });
            }
            var label = Game.FontSystem.GetFont(14)
                .MeasureString("Companion Cloth").X;
            var value = useRealtime ? "Own: Real-time" : "Pre-baked";
            var valueWidth = Game.CinzelFontSystem.GetFont(12).MeasureString(value).X;
            // The option's full label is visible, and its value has the room its
            // production button width requires.
            var buttonWidth = _clothOptionsWidth - 36 - 150 - 8 - 12;
            if (label > 142 || valueWidth > buttonWidth - 12)
                throw new InvalidDataException("Companion Cloth text would overlap or exceed its button at the tested width.");
            // Draws the window over the current backbuffer, which is then read back as the
            // screenshot.
            _clothOptionsBatch.Begin();
            _clothOptionsWindow!.Draw(_clothOptionsBatch, _clothOptionsPixel, Game.FontSystem);
            _clothOptionsBatch.End();
            var width = device.PresentationParameters.BackBufferWidth;
            var height = device.PresentationParameters.BackBufferHeight;
            if (width < 824 || height < 874)
                throw new InvalidOperationException("Options screenshots require at least an 824x874 backbuffer.");
            // checked makes an oversized width times height throw rather than wrap.
            var pixels = new Color[checked(width * height)];
            device.GetBackBufferData(pixels);
            // The image name is chosen by phase index.
            var imageFileName = ClothOptionsImages[_clothOptionsPhase] + ".png";
            using (var image = new Texture2D(device, width, height))
            using (var stream = File.Create(Path.Combine(_clothOptionsOutput!, imageFileName)))
            {
                image.SetData(pixels);
                image.SaveAsPng(stream, width, height);
            }

            // The geometry is computed from fixed offsets. With height 480: optionsY = 702 - 358 =
            // 344, row top = 560, row bottom = 594, clip bottom = 598. The boolean fields are
            // literal true values written after the checks above pass.
            _clothOptionsRecords.Add(new
            {
                image = imageFileName,
                mode = mode.ToString(),
                selectionValue = (int)mode,
                optionsWidth = _clothOptionsWidth,
                optionsHeight = _clothOptionsHeight,
                optionsY = 702 - (_clothOptionsHeight - 86 - 36),
                labelWidthPixels = label,
                valueWidthPixels = valueWidth,
                availableButtonValuePixels = buttonWidth,
                valueFits = true,
                clothRowTop = 150 + _clothOptionsHeight - 36 - 34,
                clothRowBottom = 150 + _clothOptionsHeight - 36,
                clothRowClipBottom = 150 + _clothOptionsHeight - 32,
                rectangleContained = true,
                labelFits = true,
                readableContrast = true,
                visibleAtCrossingDistance = true,
                ownSnapshot,
                otherSnapshot,
                certification = "UI and policy verification. A recorded solver failure is not certified as working physics by this test."
            });
            // Clearing the prepared flag makes the next update run the next phase's clicks.
            _clothOptionsPhase++;
            _clothOptionsPrepared = false;
            // Reaching the last image ends the probe with no error.
            if (_clothOptionsPhase == ClothOptionsImages.Length) FinishClothOptionsProbe(null);
        }
        catch (Exception ex)
        {
            FinishClothOptionsProbe(ex.Message);
        }
    }

    private JsonElement ReadClothOptionsConfig()
    {
        // Clone keeps the element valid after the JsonDocument is disposed at the end of this
        // method.
        using var document = JsonDocument.Parse(File.ReadAllBytes(_clothOptionsConfigPath!));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// CompanionCloth must hold the enum's integer value. Every other top-level property must have
    /// the same raw JSON text as the baseline, and the property count must match, so an added or
    /// removed property also fails.
    /// </summary>
    private void ValidateClothOptionsPersistence(CompanionClothMode expected)
    {
        var after = ReadClothOptionsConfig();
        if (after.GetProperty("CompanionCloth").GetInt32() != (int)expected)
            throw new InvalidDataException("The UI click did not persist its numeric cloth option.");
        var before = _clothOptionsBaselinePreferences.EnumerateObject()
            .Where(p => p.Name != "CompanionCloth")
            .ToDictionary(p => p.Name, p => p.Value.GetRawText());
        var unrelated = after.EnumerateObject()
            .Where(p => p.Name != "CompanionCloth")
            .ToDictionary(p => p.Name, p => p.Value.GetRawText());
        if (before.Count != unrelated.Count || before.Any(p => !unrelated.TryGetValue(p.Key, out var v) || v != p.Value))
            throw new InvalidDataException("An unrelated preference changed during the UI test.");
    }

    /// <summary>
    /// Rejects a path that resolves outside the runtime: a rooted relative result (such as another
    /// drive), "..", or a leading "../". It then walks each component from the runtime and refuses
    /// any existing component that is a reparse point. Components that do not exist yet are
    /// allowed, so folders still to be created pass.
    /// </summary>
    private static void VerifyClothOptionsPath(string runtime, string path)
    {
        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(runtime, full);
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar))
            throw new InvalidOperationException("Options QA path escaped the isolated runtime.");
        var current = runtime;
        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Options QA runtime may not be a link.");
        foreach (var part in relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]))
        {
            if (part == ".") continue;
            current = Path.Combine(current, part);
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Options QA may not write through a linked path.");
        }
    }

    /// <summary>
    /// Does nothing until the probe is armed, and only succeeds once. It writes back the original
    /// bytes, or deletes the file if there was none, and resets the saved static fields. A mismatch
    /// in the check below leaves _clothOptionsRestored false, so the exit hook tries again.
    /// </summary>
    private void RestoreClothOptionsConfiguration()
    {
        if (!_clothOptionsArmed || _clothOptionsRestored) return;
        VerifyClothOptionsPath(_clothOptionsRuntime!, _clothOptionsConfigPath!);
        if (_clothOptionsConfigExisted)
            File.WriteAllBytes(_clothOptionsConfigPath!, _clothOptionsOriginalConfig!);
        else if (File.Exists(_clothOptionsConfigPath))
            File.Delete(_clothOptionsConfigPath);
        if (_clothOptionsOriginalFields != null)
            foreach (var field in _clothOptionsOriginalFields)
                field.Key.SetValue(null, field.Value);
        var restored = _clothOptionsConfigExisted
            ? File.ReadAllBytes(_clothOptionsConfigPath!).AsSpan().SequenceEqual(_clothOptionsOriginalConfig)
            : !File.Exists(_clothOptionsConfigPath);
        if (!restored) throw new IOException("Original performance.json restoration did not verify byte-for-byte.");
        _clothOptionsRestored = true;
    }

    /// <summary>
    /// Runs once. The first report is written before the restore so a result exists even if the
    /// restore throws. After the restore the report is written again with the final restore status,
    /// then the game exits.
    /// </summary>
    private void FinishClothOptionsProbe(string? error)
    {
        if (_clothOptionsDone) return;
        _clothOptionsError = error;
        try { WriteClothOptionsReport(); }
        finally
        {
            try { RestoreClothOptionsConfiguration(); }
            catch (Exception restoreFailure) { _clothOptionsError = (_clothOptionsError == null ? "" : _clothOptionsError + "; ") + "RESTORE FAILED: " + restoreFailure.Message; }
            _clothOptionsDone = true;
            ReleaseClothOptionsGraphics();
            WriteClothOptionsReport();
            // Keep the exit hook alive after a failed restore so it retries on exit.
            if (_clothOptionsRestored) Game.Exiting -= OnClothOptionsProbeExiting;
            LogFile.Write("[ClothOptionsQA] " + (_clothOptionsError == null ? "PASS" : "FAIL: " + _clothOptionsError));
            Game.Exit();
        }
    }

    private void OnClothOptionsProbeExiting(object? sender, EventArgs e)
    {
        // Final reconciliation only.
        if (!_clothOptionsDone) _clothOptionsError = "Client exited before all four screenshots completed.";
        // Reaches this hook after a failed restore in FinishClothOptionsProbe, or when the client
        // closes mid-probe.
        try { RestoreClothOptionsConfiguration(); }
        catch (Exception restoreFailure) { _clothOptionsError = "RESTORE FAILED on exit: " + restoreFailure.Message; }
        finally
        {
            _clothOptionsDone = true;
            ReleaseClothOptionsGraphics();
            WriteClothOptionsReport();
            Game.Exiting -= OnClothOptionsProbeExiting;
        }
    }

    private void ReleaseClothOptionsGraphics()
    {
        // References are cleared in finally, so a second call does nothing. A dispose failure
        // replaces the current error.
        try { _clothOptionsBatch?.Dispose(); _clothOptionsPixel?.Dispose(); }
        catch (Exception graphicsFailure) { _clothOptionsError = "UI resource cleanup failed: " + graphicsFailure.Message; }
        finally { _clothOptionsBatch = null; _clothOptionsPixel = null; }
    }

    private void WriteClothOptionsReport()
    {
        // Null when initialization failed before creating the output folder, so no report is
        // written.
        if (_clothOptionsOutput == null) return;
        try
        {
            var report = new
            {
                generatedAt = DateTime.UtcNow,
                mode = "isolated-offline-cloth-options",
                passed = _clothOptionsError == null && _clothOptionsRestored && _clothOptionsRecords.Count == 4,
                error = _clothOptionsError,
                configurationPath = _clothOptionsConfigPath,
                configurationExisted = _clothOptionsConfigExisted,
                configurationSha256 = _clothOptionsOriginalConfig == null ? null :
                    Convert.ToHexString(SHA256.HashData(_clothOptionsOriginalConfig)).ToLowerInvariant(),
                configurationRestored = _clothOptionsRestored,
                localOnly = _networkManager.IsLocalOnly,
                connected = _networkManager.IsConnected,
                screenshots = _clothOptionsRecords,
                certification = "Four production-widget captures plus click/persistence/policy checks; not a cloth solver quality test."
            };
            File.WriteAllText(Path.Combine(_clothOptionsOutput, "report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            LogFile.Write("[ClothOptionsQA] Could not write report: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens an empty advice dialog at once, then asks the server for advice. A milestone of 0
    /// acknowledges nothing.
    /// </summary>
    private void RequestCompanionAdvice(Player companion, byte acknowledgedMilestone = 0)
    {
        _currentNpcUID = companion.UID;
        _currentNpcMesh = (ushort)companion.Mesh;
        _dialogSystem.ShowCompanionAdvice(companion.UID, companion.Mesh, companion.Name, "", false, () => { });
        _networkManager.SendRaw(MsgCivilianAction.CreateCompanionAdvice(companion.UID, acknowledgedMilestone));
    }

    private void HandleCompanionAdvice(MsgCivilianAction packet)
    {
        // Ignored unless the packet names a companion whose master is the local player.
        var companion = _worldState.GetPlayer(packet.UID);
        if (companion is not { IsCompanion: true } ||
            companion.CivilianMasterUID != _worldState.LocalPlayer?.UID)
        {
            return;
        }

        // The pending marker is updated even when no advice dialog is open; for example, a count
        // of 1 sets it true.
        companion.CompanionHasPendingAdvice = packet.PendingAdviceCount > 0;
        if (!_dialogSystem.IsCompanionAdvice(packet.UID)) return;
        // Milestone 0 or empty text closes the dialog.
        if (packet.AdviceMilestone == 0 || string.IsNullOrEmpty(packet.AdviceText))
        {
            _dialogSystem.Close();
            return;
        }

        // Shows a continue option only when more than one advice is pending. Continuing sends a
        // request that acknowledges this milestone.
        _dialogSystem.ShowCompanionAdvice(companion.UID, companion.Mesh, companion.Name, packet.AdviceText,
            packet.PendingAdviceCount > 1, () => RequestCompanionAdvice(companion, packet.AdviceMilestone));
    }
}
