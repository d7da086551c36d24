/*
 * Keeps the world scene's on-screen elements registered with the shared layout, loads inventory UI
 * content on a background task, and runs a draggable weather debug panel. ArrangeUiSurfaces
 * re-registers every surface each time it runs and then arranges them against the viewport.
 * Inventory preparation is started with BeginInventoryUiPreparation, polled with
 * TryCompleteInventoryUiPreparation until it installs its result on the calling thread, and can be
 * dropped with CancelInventoryUiPreparation; the three share the task, token-source and
 * prepared-flag fields. The weather panel's input, hit test, layout binding and drawing each
 * recompute the same geometry from the panel position fields, so their constants must stay in
 * step.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using RenraDex.Core.Network;
using RenraDex.Core.Models;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using RenraDex.Core.Network.Packets;

using RenraDex.Core.Models.Items;
using RenraDex.Core;
using MonoGame.Framework.Utilities;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using Microsoft.Xna.Framework.Input.Touch;
using System.Runtime;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Registers each element with _uiLayout and then arranges them all in one pass. The ??=
    /// assignments create the ad-hoc bindings on the first call only, so later calls pass the same
    /// binding objects again.
    /// </summary>
    private void ArrangeUiSurfaces()
    {
        // When the UI is hidden, the layout is disabled, but the surfaces are still tracked and
        // arranged below.
        _uiLayout.Enabled = !_hideUI;
        // The minimap is given the current viewport width before it is tracked and arranged.
        _minimap?.UpdateLayout(Game.GraphicsDevice.Viewport.Width);
        // The FPS readout has no panel object of its own, so this binding reports it as always
        // visible, takes its bounds from FpsUiBounds, and turns layout moves into a change of
        // _fpsUiOffset.
        _uiLayout.Track(
            _fpsSurface ??= new UiSurfaceBinding(
                () => true, () => FpsUiBounds,
                delta => _fpsUiOffset += delta,
                () => FpsUiBounds));
        _uiLayout.Track(_bottomHud);
        _uiLayout.Track(_skillSlot);
        _uiLayout.Track(_reviveButton);
        _uiLayout.Track(_survivalUI);
        _uiLayout.Track(_voiceChatUI);
        _uiLayout.Track(_recipeTrackerOverlay);
        _uiLayout.Track(_minimap);
        _uiLayout.Track(_dayCycleClock);
        _uiLayout.Track(_materialLogOverlay);
        _uiLayout.Track(_magnifierButton);
        _uiLayout.Track(_modernAnimBrowser, required: false);
        _uiLayout.Track(_effectTesterUI, required: false);
        _uiLayout.Track(_effectEditorUI, required: false);
        _uiLayout.Track(_gmCommandWindow, required: false);
        // This is null when _bottomHud is null, and it is passed on as it is.
        _uiLayout.Track(_bottomHud?.ChatSettingsSurface, required: false);
        // The 544 height matches the panel height that the draw and hit-test code compute (40 +
        // 12*32 + 80 + 10 + 30). Moves shift the same X/Y fields that header dragging writes.
        _uiLayout.Track(
            _weatherSurface ??= new UiSurfaceBinding(
                () => _showWeatherPanel,
                () => new Rectangle(_weatherPanelX, _weatherPanelY, WeatherPanelWidth, 544),
                delta => { _weatherPanelX += delta.X; _weatherPanelY += delta.Y; }),
            required: false);
        // The shadow and mesh panels take their heights from helper methods, so their bounds
        // follow whatever those return on each query.
        _uiLayout.Track(
            _shadowSurface ??= new UiSurfaceBinding(
                () => _showShadowPanel,
                () => new Rectangle(_shadowPanelX, _shadowPanelY, ShadowPanelWidth, GetShadowPanelHeight()),
                delta => { _shadowPanelX += delta.X; _shadowPanelY += delta.Y; }),
            required: false);
        _uiLayout.Track(
            _meshSurface ??= new UiSurfaceBinding(
                () => _showMeshViewer,
                () => new Rectangle(_meshViewerX, _meshViewerY, MeshViewerWidth, GetMeshViewerHeight()),
                delta => { _meshViewerX += delta.X; _meshViewerY += delta.Y; }),
            required: false);
        _uiLayout.Track(_inventoryWindow, required: false);
        _uiLayout.Track(_statusWindow, required: false);
        _uiLayout.Track(_skillBox, required: false);
        _uiLayout.Track(_craftingWindow, required: false);
        _uiLayout.Track(_cookingWindow, required: false);
        _uiLayout.Track(_composeWindow, required: false);
        _uiLayout.Track(_shopWindow, required: false);
        _uiLayout.Track(_warehouseWindow, required: false);
        _uiLayout.Track(_materialBankerWindow, required: false);
        _uiLayout.Track(_tradeWindow, required: false);
        _uiLayout.Track(_vendorSetupWindow, required: false);
        _uiLayout.Track(_vendorBrowseWindow, required: false);
        _uiLayout.Track(_lockWindow, required: false);
        _uiLayout.Track(_facePickerWindow, required: false);
        _uiLayout.Track(_weaponBrowserWindow, required: false);
        _uiLayout.Track(_appearanceBrowserWindow, required: false);
        _uiLayout.Track(_boneBrowserWindow, required: false);
        _uiLayout.Track(_inspectEquipWindow, required: false);
        _uiLayout.Track(_forgeLogWindow, required: false);
        _uiLayout.Track(_recipeBookPanel, required: false);
        _uiLayout.Track(_optionsWindow, required: false);
        _uiLayout.Track(_bugReportWindow, required: false);
        _uiLayout.Track(_monsterLocatorWindow, required: false);
        _uiLayout.Track(_offlineRewardsWindow, required: false);
        _uiLayout.Track(_dailyRewardsWindow, required: false);
        _uiLayout.Track(_streakLeaderboardWindow, required: false);
        _uiLayout.Track(_questsWindow, required: false);
        _uiLayout.Track(_proceduralInspector, required: false);
        _uiLayout.Track(_dialogSystem, required: false);
        _uiLayout.Track(_messageBoxUI, required: false);
        _uiLayout.Track(_tradeConfirmDialog, required: false);
        _uiLayout.Track(_vendorConfirmDialog, required: false);
        _uiLayout.Track(_travelConfirmDialog, required: false);
        _uiLayout.Track(_voiceChatConsentDialog, required: false);
        _uiLayout.Track(_activeAmountDialog, required: false);
        _uiLayout.Track(_silverChoiceDialog, required: false);
        // Arranging runs only after every surface for this pass has been tracked. It uses the full
        // viewport and the title bar height.
        _uiLayout.Arrange(Game.GraphicsDevice.Viewport.Bounds, Game1.TitleBarHeight);
    }

    /// <summary>
    /// Starts loading inventory icons and the minimap icon mapping on a thread-pool task.
    /// TryCompleteInventoryUiPreparation must later be polled to install the result.
    /// </summary>
    private void BeginInventoryUiPreparation()
    {
        // Any earlier run is cancelled first, so the fields always describe at most one run in
        // flight.
        CancelInventoryUiPreparation();
        // The flag is reset so that the next poll waits for this run rather than reporting done.
        _inventoryUiPrepared = false;

        // The root path is resolved here on the calling thread. It is then copied to a local so
        // the task never reads a field that a later call may overwrite.
        _inventoryUiRoot = Path.GetFullPath(Game.Content.RootDirectory);
        string contentRoot = _inventoryUiRoot;

        // The closure captures this local rather than the field, because
        // CancelInventoryUiPreparation nulls and swaps the field while the task may still be
        // running.
        CancellationTokenSource cancellation = _inventoryUiCancellation = new CancellationTokenSource();

        _inventoryUiPreparation = Task.Run(async () =>
        {
            // The wait sits outside the try block, so Release runs only after the wait has
            // succeeded. A cancellation while waiting leaves the task without releasing anything.
            await InventoryUiReaders.WaitAsync(cancellation.Token).ConfigureAwait(false);
            try
            {
                // This checks again right after entry, because cancellation may have arrived while
                // the task was queued on the gate.
                cancellation.Token.ThrowIfCancellationRequested();
                // Read the content files on the background thread
                var reader = UiContentReader.Capture(contentRoot);

                // When this returns null, the mapping step is skipped and icon preparation still
                // goes ahead.
                string? miniMapIconIni = reader.ReadText("config/ItemMinIcon.ini", cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (miniMapIconIni != null)
                {
                    AniMappingLoader.PrepareContent(miniMapIconIni, "ItemMinIcon.ini");
                }

                // Prepare icons from the content; the token lets the scan stop mid-extraction
                var icons = InventoryChrome.Prepare(path => reader.ReadBytes(path, cancellation.Token), cancellation.Token);

                // The reader is validated here and again during completion. The reader travels
                // with the icons in the result so that the second check can run.
                reader.Validate();

                return new PreparedInventoryUi(icons, reader);
            }
            finally
            {
                // The release sits in finally, so it runs on success, on cancellation and on any
                // exception.
                InventoryUiReaders.Release();
            }
        }, cancellation.Token);
    }

    /// <summary>
    /// Returns false while the task is still running, and true once something has been installed.
    /// After a cancel, with no task present, it keeps returning false until a new preparation
    /// begins.
    /// </summary>
    private bool TryCompleteInventoryUiPreparation()
    {
        if (_inventoryUiPrepared)
            return true;
        if (_inventoryUiPreparation?.IsCompleted != true)
            return false;

        try
        {
            // GetResult rethrows the task's own exception, or a cancellation exception, so every
            // failure ends up in the catch block below.
            var prepared = _inventoryUiPreparation!.GetAwaiter().GetResult();
            prepared.Reader.Validate();
            // Installation uses the graphics device and runs on the thread that polls, not on the
            // background task.
            InventoryChrome.InstallPrepared(Game.GraphicsDevice, _inventoryUiRoot, prepared.Icons);
        }
        catch (Exception ex)
        {
            LogFile.Write("[WorldScene] Inventory preparation unavailable: " + ex.Message);
            // On any failure, the fallback installs icons from an array of four null entries, so
            // the inventory still gets chrome instead of blocking.
            InventoryChrome.InstallPrepared(
                Game.GraphicsDevice,
                _inventoryUiRoot,
                new InventoryChrome.PreparedIcons(new Color[4][]));
        }

        // The work is marked done whether it succeeded or fell back. Clearing the task and
        // disposing the token source makes later polls return true at once.
        _inventoryUiPrepared = true;
        _inventoryUiPreparation = null;
        _inventoryUiCancellation?.Dispose();
        _inventoryUiCancellation = null;
        return true;
    }

    /// <summary>
    /// Detaches the current run from the fields before signalling it, so a following
    /// BeginInventoryUiPreparation can store a new run straight away.
    /// </summary>
    private void CancelInventoryUiPreparation()
    {
        var task = _inventoryUiPreparation;
        var cancellation = _inventoryUiCancellation;
        _inventoryUiPreparation = null;
        _inventoryUiCancellation = null;
        cancellation?.Cancel();

        // With no task to wait for, the token source is disposed at once.
        if (task == null)
        {
            cancellation?.Dispose();
            return;
        }

        // Otherwise disposal waits until the task finishes, so the running task never touches a
        // disposed token source.
        _ = task.ContinueWith(completed =>
        {
            // Reading Exception marks a faulted task's error as observed, so it is not reported as
            // an unobserved task exception.
            _ = completed.Exception;
            cancellation?.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Reports whether a point lies on the visible weather panel. The comparisons are inclusive, so
    /// the right and bottom edges count as inside.
    /// </summary>
    private bool IsMouseOverWeatherPanel(int mouseX, int mouseY)
    {
        if (!_showWeatherPanel)
            return false;

        // 40 + 384 + 80 + 10 + 30 = 544, the same height that is used for drawing and for the
        // layout binding.
        int panelHeight = 40 + (12 * 32) + 80 + 10 + 30; // header + buttons + sliders
        return mouseX >= _weatherPanelX && mouseX <= _weatherPanelX + WeatherPanelWidth &&
               mouseY >= _weatherPanelY && mouseY <= _weatherPanelY + panelHeight;
    }

    /// <summary>
    /// Handles dragging, the two sliders, the checkbox and the twelve weather buttons, in that
    /// order. Each branch returns once it has acted, so at most one action happens per frame.
    /// </summary>
    private void HandleWeatherPanelInput(MouseState mouseState, MouseState previousMouseState)
    {
        if (!_showWeatherPanel || _weatherSystem == null)
            return;

        int mouseX = mouseState.X;
        int mouseY = mouseState.Y;
        int panelWidth = WeatherPanelWidth;
        int buttonHeight = 32;
        int itemHeight = 28;

        // Handle dragging
        if (_weatherPanelDragging)
        {
            // While a drag is active, the panel follows the cursor, keeping the grab offset.
            // Releasing the button ends the drag, and the rest of the panel ignores that frame.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                _weatherPanelX = mouseX - _weatherPanelDragOffsetX;
                _weatherPanelY = mouseY - _weatherPanelDragOffsetY;
            }
            else
            {
                _weatherPanelDragging = false;
            }
            return;
        }

        // Check if clicking on header to start drag
        if (mouseState.LeftButton == ButtonState.Pressed &&
            previousMouseState.LeftButton == ButtonState.Released &&
            mouseX >= _weatherPanelX && mouseX <= _weatherPanelX + panelWidth &&
            mouseY >= _weatherPanelY && mouseY <= _weatherPanelY + WeatherPanelTitleHeight)
        {
            _weatherPanelDragging = true;
            // Storing the grab offset keeps the panel from jumping so that its corner sits under
            // the cursor.
            _weatherPanelDragOffsetX = mouseX - _weatherPanelX;
            _weatherPanelDragOffsetY = mouseY - _weatherPanelY;
            return;
        }

        int panelPadding = WeatherPanelPadding;
        int contentX = _weatherPanelX + panelPadding;
        int contentStartY = _weatherPanelY + WeatherPanelTitleHeight + panelPadding;

        int buttonWidth = panelWidth - (panelPadding * 2);

        // This count decides where the sliders sit for hit testing. The draw path uses
        // the same count, and the two must agree for clicks to land on the drawn
        // sliders.
        int weatherButtonCount = 12;
        // This gives contentStartY + 384 + 10, the same Y at which the draw code places the tint
        // label.
        int slidersStartY = contentStartY + weatherButtonCount * buttonHeight + 10;
        int sliderWidth = buttonWidth;

        // The track sits 16 px below its label, matching tintSliderTrackY in the draw code.
        int tintSliderY = slidersStartY + 16;
        int sliderHeight = 8;
        // Tint track + 8 + 20 + 16 matches the halo track Y in the draw code.
        int haloSliderY = tintSliderY + sliderHeight + 20 + 16;

        // Handle slider clicks (continuous drag)
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // Tint strength slider
            if (mouseY >= tintSliderY - 5 && mouseY <= tintSliderY + sliderHeight + 5 &&
                mouseX >= contentX && mouseX <= contentX + sliderWidth)
            {
                // The fraction runs from 0 at the left edge to 1 at the right. A click halfway
                // along gives 0.5, so the tint becomes 5.0.
                float value = (float)(mouseX - contentX) / sliderWidth;
                _weatherSystem.TintStrength = MathHelper.Clamp(value * 10f, 0f, 10f);
                return;
            }

            // Halo intensity slider
            if (mouseY >= haloSliderY - 5 && mouseY <= haloSliderY + sliderHeight + 5 &&
                mouseX >= contentX && mouseX <= contentX + sliderWidth)
            {
                float value = (float)(mouseX - contentX) / sliderWidth;
                // The halo range is 0 to 2, so a click halfway along sets 1.0.
                _weatherSystem.HaloIntensity = MathHelper.Clamp(value * 2f, 0f, 2f);
                return;
            }
        }

        // Skip Light Tints checkbox click
        int skipTintTextY = haloSliderY + sliderHeight + 15;
        int skipTintBoxSize = 16;
        // The checkbox and buttons act only on the frame the button goes down, so holding the
        // button toggles once.
        if (mouseState.LeftButton == ButtonState.Pressed &&
            previousMouseState.LeftButton == ButtonState.Released)
        {
            // The hit area spans the 16 px box plus 100 px to its right, which covers part of the
            // label drawn beside it.
            if (mouseX >= contentX && mouseX <= contentX + skipTintBoxSize + 100 &&
                mouseY >= skipTintTextY && mouseY <= skipTintTextY + skipTintBoxSize)
            {
                _weatherSystem.SkipLightTints = !_weatherSystem.SkipLightTints;
                DebugConsole.Instance.Log($"Skip Light Tints: {_weatherSystem.SkipLightTints}");
                return;
            }

            // Weather buttons click
            WeatherType[] weatherTypes = new[]
            {
                WeatherType.None, WeatherType.Rain, WeatherType.Snow, WeatherType.Wind,
                WeatherType.Leaves, WeatherType.Sandstorm, WeatherType.Thunderstorm,
                WeatherType.HeavyRain, WeatherType.Sunset, WeatherType.Sunrise,
                WeatherType.Cloudy, WeatherType.Night
            };

            string[] labels = new[]
            {
                "Clear All", "Rain", "Snow", "Wind", "Leaves", "Sandstorm", "Thunderstorm", "Heavy Rain",
                "Sunset", "Sunrise", "Cloudy", "Night"
            };

            for (int i = 0; i < weatherTypes.Length; i++)
            {
                // Buttons are spaced 32 px apart but only 28 px tall. The strip between them,
                // apart from the inclusive bottom row, does not respond.
                int itemY = contentStartY + i * buttonHeight;
                if (mouseX >= contentX && mouseX <= contentX + buttonWidth &&
                    mouseY >= itemY && mouseY <= itemY + itemHeight)
                {
                    // "Clear All" removes every weather and also sets the composed cover back to
                    // Day.
                    if (weatherTypes[i] == WeatherType.None)
                    {
                        _weatherSystem.ClearAllWeathers();
                        DebugConsole.Instance.Log("Cleared all weathers");
                        _composedCoverSystem?.SetTimeOfDay(TimeOfDay.Day);
                    }
                    else
                    {
                        _weatherSystem.ToggleWeather(weatherTypes[i]);
                        // The state is read back after toggling, so the log line and the time of
                        // day follow the system's actual result.
                        bool active = _weatherSystem.HasWeather(weatherTypes[i]);
                        DebugConsole.Instance.Log($"Weather {labels[i]}: {(active ? "ON" : "OFF")}");

                        // Time-of-day presets also set the composed cover's period;
                        // turning one off restores day.
                        if (_composedCoverSystem != null)
                        {
                            // Toggling Night on sets Night, and toggling it off sets Day. The
                            // other weathers leave the cover's period alone.
                            TimeOfDay? tod = weatherTypes[i] switch
                            {
                                WeatherType.Night => active ? TimeOfDay.Night : TimeOfDay.Day,
                                WeatherType.Sunset => active ? TimeOfDay.Sunset : TimeOfDay.Day,
                                WeatherType.Sunrise => active ? TimeOfDay.Sunrise : TimeOfDay.Day,
                                _ => null
                            };
                            if (tod.HasValue)
                                _composedCoverSystem.SetTimeOfDay(tod.Value);
                        }
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Draws the weather panel at its current position, using the same layout arithmetic as
    /// HandleWeatherPanelInput.
    /// </summary>
    private void DrawWeatherPanel(SpriteBatch spriteBatch)
    {
        if (!_showWeatherPanel)
            return;

        int panelWidth = WeatherPanelWidth;
        int buttonHeight = 32;
        int itemHeight = 28;

        int weatherButtonCount = 12;
        int panelHeight = 40 + weatherButtonCount * buttonHeight + 80 + 10 + 30;

        var smallFont = Game.FontSystem.GetFont(10f);
        var normalFont = Game.FontSystem.GetFont(12f);
        // When no theme is set, a default palette is used.
        var palette = Theme?.Palette ?? new ThemePalette();
        ProceduralUI.DrawPanel(spriteBatch, Game.Pixel, new Rectangle(_weatherPanelX, _weatherPanelY, panelWidth, panelHeight), palette, Theme?.PanelEffect, null);
        ProceduralUI.DrawCartouche(spriteBatch, Game.Pixel, new Rectangle(_weatherPanelX + 4, _weatherPanelY + 1, 112, 22), palette, "Weather (F8)", normalFont, null, UiIcon.Settings);

        int activeCount = _weatherSystem?.ActiveWeathers.Count ?? 0;
        string statusText = activeCount > 0 ? $"Active: {activeCount}" : "None";
        // The active-weather count sits 60 px in from the panel's right edge.
        smallFont.DrawText(spriteBatch, statusText, new Vector2(_weatherPanelX + panelWidth - 60, _weatherPanelY + 6), Color.Yellow);

        // Weather buttons
        int panelPadding = WeatherPanelPadding;
        int contentX = _weatherPanelX + panelPadding;
        int contentStartY = _weatherPanelY + WeatherPanelTitleHeight + panelPadding;
        int buttonWidth = panelWidth - (panelPadding * 2);

        WeatherType[] weatherTypes = new[]
        {
            WeatherType.None, WeatherType.Rain, WeatherType.Snow, WeatherType.Wind,
            WeatherType.Leaves, WeatherType.Sandstorm, WeatherType.Thunderstorm, WeatherType.HeavyRain,
            WeatherType.Sunset, WeatherType.Sunrise, WeatherType.Cloudy, WeatherType.Night
        };

        string[] labels = new[]
        {
            "Clear All", "Rain", "Snow", "Wind", "Leaves", "Sandstorm", "Thunderstorm", "Heavy Rain",
            "Sunset", "Sunrise", "Cloudy", "Night"
        };

        Color[] bgColors = new[]
        {
            new Color(80, 80, 80), new Color(70, 100, 140), new Color(200, 200, 220),
            new Color(100, 120, 100), new Color(100, 140, 60), new Color(160, 120, 80),
            new Color(60, 60, 100), new Color(50, 80, 120),
            new Color(200, 120, 60), new Color(200, 150, 120), new Color(100, 100, 120),
            new Color(30, 40, 80)
        };

        // Hover is read from the live mouse state here, not from the states passed to the input
        // handler.
        var mouseState = Mouse.GetState();

        for (int i = 0; i < labels.Length; i++)
        {
            int itemY = contentStartY + i * buttonHeight;
            // Button 0 is never shown as active, because "Clear All" is an action rather than a
            // weather.
            bool isActive = i > 0 && (_weatherSystem?.HasWeather(weatherTypes[i]) ?? false);
            bool isHovered = mouseState.X >= contentX && mouseState.X <= contentX + buttonWidth &&
                             mouseState.Y >= itemY && mouseState.Y <= itemY + itemHeight;

            Color bgColor = bgColors[i];
            // Active buttons brighten by 40 and hovered ones by 20. The int Color constructor
            // clamps each channel, so Snow (200,200,220) drawn active becomes (240,240,255).
            if (isActive) bgColor = new Color(bgColor.R + 40, bgColor.G + 40, bgColor.B + 40);
            else if (isHovered) bgColor = new Color(bgColor.R + 20, bgColor.G + 20, bgColor.B + 20);

            spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, itemY, buttonWidth, itemHeight), bgColor);

            // Active buttons get a 2 px lime border on all four sides.
            if (isActive)
            {
                Color white = Color.LimeGreen;
                spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, itemY, buttonWidth, 2), white);
                spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, itemY + itemHeight - 2, buttonWidth, 2), white);
                spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, itemY, 2, itemHeight), white);
                spriteBatch.Draw(Game.Pixel, new Rectangle(contentX + buttonWidth - 2, itemY, 2, itemHeight), white);
            }

            string displayText = labels[i];
            if (i > 0) displayText = isActive ? labels[i] + " [ON]" : labels[i];

            smallFont.DrawText(spriteBatch, displayText, new Vector2(contentX + 8, itemY + 6), isActive ? Color.LimeGreen : Color.White);
        }

        // This Y equals slidersStartY in the input handler, which is what makes slider clicks line
        // up.
        int tintSliderY = contentStartY + weatherButtonCount * buttonHeight + 10;

        // Tint strength label
        smallFont.DrawText(spriteBatch, $"Tint Strength: {(_weatherSystem?.TintStrength ?? 1f):F1}", new Vector2(contentX, tintSliderY), Color.White);

        int tintSliderTrackY = tintSliderY + 16;
        int tintSliderTrackH = 8;
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, tintSliderTrackY, buttonWidth, tintSliderTrackH), new Color(60, 60, 70));
        // The fill width scales with the value over its 0–10 range. A strength of 5 fills half the
        // track. When there is no weather system, the value shown is 1.
        float tintNorm = (_weatherSystem?.TintStrength ?? 1f) / 10f;
        int tintFillW = (int)(buttonWidth * tintNorm);
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, tintSliderTrackY, tintFillW, tintSliderTrackH), new Color(100, 150, 200));

        // The 8 px thumb is centred on the end of the fill and stands 2 px taller than the track
        // at top and bottom.
        int thumbPos = contentX + tintFillW - 4;
        int thumbTop = tintSliderTrackY - 2;
        int thumbSize = 8;
        int thumbH = tintSliderTrackH + 4;
        spriteBatch.Draw(Game.Pixel, new Rectangle(thumbPos, thumbTop, thumbSize, thumbH), Color.White);

        // Halo intensity label
        int haloSliderY = tintSliderTrackY + tintSliderTrackH + 20;
        smallFont.DrawText(spriteBatch, $"Halo Intensity: {(_weatherSystem?.HaloIntensity ?? 1f):F1}", new Vector2(contentX, haloSliderY), Color.White);

        int haloSliderTrackY = haloSliderY + 16;
        int haloSliderTrackH = 8;
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, haloSliderTrackY, buttonWidth, haloSliderTrackH), new Color(60, 60, 70));
        // Halo is normalised over its 0–2 range, so 1.0 fills half the track.
        float haloNorm = (_weatherSystem?.HaloIntensity ?? 1f) / 2f;
        int haloFillW = (int)(buttonWidth * haloNorm);
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, haloSliderTrackY, haloFillW, haloSliderTrackH), new Color(200, 150, 100));

        int haloThumbPos = contentX + haloFillW - 4;
        int haloThumbTop = haloSliderTrackY - 2;
        spriteBatch.Draw(Game.Pixel, new Rectangle(haloThumbPos, haloThumbTop, thumbSize, thumbH), Color.White);

        // Skip Light Tints checkbox
        int skipTintTextY = haloSliderTrackY + haloSliderTrackH + 15;
        int skipTintBoxSize = 16;
        bool skipTintChecked = _weatherSystem?.SkipLightTints ?? false;
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, skipTintTextY, skipTintBoxSize, skipTintBoxSize), new Color(60, 60, 70));
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, skipTintTextY, skipTintBoxSize, 1), Color.Gray);
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, skipTintTextY + skipTintBoxSize - 1, skipTintBoxSize, 1), Color.Gray);
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX, skipTintTextY, 1, skipTintBoxSize), Color.Gray);
        spriteBatch.Draw(Game.Pixel, new Rectangle(contentX + skipTintBoxSize - 1, skipTintTextY, 1, skipTintBoxSize), Color.Gray);
        if (skipTintChecked)
        {
            int checkPad = 3;
            int checkSize2 = skipTintBoxSize - checkPad * 2;
            // The inset is 16 - 6 = 10, so 10 steps of 2×2 squares draw two crossing diagonals,
            // which form the check mark.
            for (int cp = 0; cp < checkSize2; cp++)
            {
                spriteBatch.Draw(Game.Pixel, new Rectangle(contentX + checkPad + cp, skipTintTextY + checkPad + cp, 2, 2), Color.LightGreen);
                spriteBatch.Draw(Game.Pixel, new Rectangle(contentX + checkPad + checkSize2 - 1 - cp, skipTintTextY + checkPad + cp, 2, 2), Color.LightGreen);
            }
        }
        // The label begins 6 px to the right of the box and falls partly inside the 100 px click
        // extension.
        smallFont.DrawText(spriteBatch, "Skip Light Tints", new Vector2(contentX + skipTintBoxSize + 6, skipTintTextY + 2), Color.White);
    }

    /// <summary>
    /// True only when _qualarexOffline and QualarexActionsProbeRequested both hold and neither
    /// ClothProbe nor ClothOptionsProbe is set.
    /// </summary>
    private bool UseQualarexActionsProbe =>
        _qualarexOffline && QualarexActionsProbeRequested &&
        !QualarexLocalPreviewOptions.ClothProbe &&
        !QualarexLocalPreviewOptions.ClothOptionsProbe;
}
