/*
 * Loads and draws dropped floor loot for the world scene, and steps a background fallback-texture
 * preparation forward one asset per call. `DrawFloorItems` rebuilds `_floorItemRenderCache` every
 * frame and stamps it with the map and render scale. `DrawFloorLootLabels` reads that cache to lay
 * out labels through `_floorLootFocus`, and the click helpers hit-test the same cache, so drawing
 * must run before labels and clicks in a frame. `StartFloorLootPresentation` queues fresh drops,
 * and `UpdateFloorLootPresentation` later plays their drop sounds under a rate limit. The
 * remaining methods toggle highlighted item types, manage floor money icon textures and draw small
 * scaled rectangles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Audio;

#nullable enable
namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Called repeatedly until it returns true. Each call uploads at most one prepared asset to the
    /// GPU. It returns false while the background work is still running, and true once textures are
    /// complete, disposed or canceled.
    /// </summary>
    private bool AdvanceFallbackTextures()
    {
        // After disposal or completion there is nothing left to do, so true tells the caller to
        // stop calling.
        if (_fallbackTexturesDisposed || _fallbackTexturesComplete)
            return true;

        // The null-forgiving access below relies on this call leaving
        // `_fallbackTexturePreparation` set.
        BeginFallbackTexturePreparation();
        FallbackTexturePreparation? preparation = _fallbackTexturePreparation;
        // A preparation that is no longer current is torn down completely, including any textures
        // already uploaded, and true is returned so the caller stops waiting.
        if (!preparation!.IsCurrent)
        {
            LogFile.Write("[WorldScene] Fallback texture preparation canceled because the content provider changed.");
            DisposeFallbackTexturePreparation();
            return true;
        }

        // Only one queued asset is turned into a texture per call; an empty queue falls through to
        // the completion check below.
        if (preparation.TryTake(out FallbackTexturePreparation.Asset asset))
        {
            Exception? textureError = null;
            try
            {
                // An asset without pixel data is still acknowledged but creates no texture.
                if (asset.Pixels is not null)
                {
                    Texture2D texture = new(Game.GraphicsDevice, asset.Width, asset.Height);
                    // If `SetData` throws, the new texture is disposed before rethrowing so it is
                    // not left unowned; the outer catch then records the error.
                    try
                    {
                        texture.SetData(asset.Pixels);
                    }
                    catch
                    {
                        texture.Dispose();
                        throw;
                    }

                    // Slots map to fields: 0 and 1 are grass, 2 is the player sprite, and 3 and up
                    // index `_smithTiles` offset by three, so slot 5 fills `_smithTiles[2]`.
                    if (asset.Slot == 0)
                        _grassTexture1 = texture;
                    else if (asset.Slot == 1)
                        _grassTexture2 = texture;
                    else if (asset.Slot == 2)
                        _playerSprite = texture;
                    else
                        _smithTiles[asset.Slot - 3] = texture;

                    // Only the first three slots are logged one by one; smith tiles are summarized
                    // by count in `CompleteFallbackTexturePreparation`.
                    if (asset.Slot < 3)
                        DebugConsole.Instance.Log($"Loaded {Path.GetFileName(asset.Path)} {(asset.Slot == 2 ? "sprite" : "texture")}");
                }
            }
            catch (Exception ex)
            {
                // The error is kept rather than rethrown so that `Acknowledge` in the finally
                // block runs before completion disposes the preparation.
                textureError = ex;
                // Canceling stops the preparation from producing more assets after a failed
                // upload.
                preparation.Cancel();
            }
            finally
            {
                // Acknowledged on success, on a pixel-less asset and on failure alike.
                preparation.Acknowledge();
            }

            // A failure completes at once, which sets `_fallbackTexturesComplete`, so the return
            // below becomes true.
            if (textureError is not null)
                CompleteFallbackTexturePreparation(textureError);

            // Without an error this reports the flag as it stands, so the caller keeps calling
            // until the queue is empty and `Completion` has finished.
            return _fallbackTexturesComplete;
        }

        // Nothing is queued and the background work is still running, so the caller must try again
        // later.
        if (!preparation.Completion.IsCompleted)
            return false;

        // The queue is drained and the work has ended. `GetBaseException` unwraps the task's
        // aggregate exception to its underlying error, and null means success.
        CompleteFallbackTexturePreparation(preparation.Completion.Exception?.GetBaseException());
        return true;
    }

    /// <summary>
    /// Logs the outcome, releases the preparation object and marks loading complete. Unlike
    /// `DisposeFallbackTexturePreparation`, it keeps every texture already uploaded.
    /// </summary>
    private void CompleteFallbackTexturePreparation(Exception? error)
    {
        if (error is not null)
        {
            DebugConsole.Instance.LogError($"Failed to load textures: {error.Message}");
            LogFile.Write($"[WorldScene] Fallback textures unavailable: {error.Message}");
        }
        else
        {
            // Counts filled smith tile slots; for example, three uploaded tiles log "Loaded 3
            // smith tiles".
            int smithCount = _smithTiles.Count(texture => texture is not null);
            if (smithCount > 0)
                DebugConsole.Instance.Log($"Loaded {smithCount} smith tiles (256x256)");
        }

        _fallbackTexturePreparation?.Dispose();
        _fallbackTexturePreparation = null;
        _fallbackTexturesComplete = true;
    }

    /// <summary>
    /// Sets both flags so `AdvanceFallbackTextures` returns true immediately from now on and never
    /// restarts. It then disposes and nulls every fallback texture so no field keeps a disposed
    /// texture.
    /// </summary>
    private void DisposeFallbackTexturePreparation()
    {
        _fallbackTexturesDisposed = true;
        _fallbackTexturesComplete = true;
        _fallbackTexturePreparation?.Dispose();
        _fallbackTexturePreparation = null;
        _grassTexture1?.Dispose();
        _grassTexture1 = null;
        _grassTexture2?.Dispose();
        _grassTexture2 = null;
        _playerSprite?.Dispose();
        _playerSprite = null;
        for (int i = 0; i < _smithTiles.Length; i++)
        {
            _smithTiles[i]?.Dispose();
            _smithTiles[i] = null;
        }
    }

    /// <summary>
    /// True only while the window is active and no chat, dialog, browser mode, GM keyboard capture
    /// or teleport transition claims input. `?.IsVisible != true` treats a dialog that was never
    /// created as not blocking.
    /// </summary>
    private bool FloorLootInputAvailable => Game.IsActive &&
        !CompanionOrAppearanceOwnsInput &&
        !_bottomHud.IsChatActive &&
        !_dialogSystem.IsVisible &&
        _bugReportWindow?.IsVisible != true &&
        _activeAmountDialog?.IsVisible != true &&
        _tradeConfirmDialog?.IsVisible != true &&
        _vendorConfirmDialog?.IsVisible != true &&
        _travelConfirmDialog?.IsVisible != true &&
        _voiceChatConsentDialog?.IsVisible != true &&
        _gmCommandWindow?.CapturesKeyboardThisFrame != true &&
        _modernAnimBrowser?.IsVisible != true &&
        !_animationBrowserMode && !_boneBrowserMode &&
        _teleportTransition?.IsActive != true;

    /// <summary>
    /// Hit-tests the labels arranged by the last `DrawFloorLootLabels` call. A monster under the
    /// cursor takes priority and yields null.
    /// </summary>
    private FloorItem? GetFloorLootLabelAt(int x, int y)
    {
        if (GetMonsterAtScreenPosition(x, y) != null)
            return null;
        // Labels recorded on another map are stale and are ignored until the next draw.
        if (!FloorLootInputAvailable || _floorLootLabelsMap != _worldState.CurrentMapID)
            return null;
        // If labels were laid out in inspect mode but Left Alt is no longer held, that
        // inspect-only layout is treated as gone.
        if (_inspectFloorLoot && !FloorLootPresentation.InspectHeld(Keyboard.GetState(), true))
            return null;

        // The UID is resolved against the current world state, so a label whose item has since
        // died, or is an effect, yields null.
        uint uid = _floorLootFocus.HitTest(x, y);
        FloorItem? item = _worldState.GetFloorItem(uid);
        return item is { Alive: true, IsEffect: false } ? item : null;
    }

    /// <summary>
    /// Must run after `DrawFloorItems` in the same frame because it reads `_floorItemRenderCache`.
    /// Cached pixel positions are divided by `scale` into label space, labels are arranged by
    /// `_floorLootFocus`, and then labels and a hint line are drawn.
    /// </summary>
    private void DrawFloorLootLabels(SpriteBatch batch, DynamicSpriteFont font, float scale)
    {
        if (Game.Theme is null || scale <= 0f)
            return;

        MouseState mouse = Mouse.GetState();
        // Input counts as unavailable over UI. Hovering a monster also removes it, so monster
        // targeting wins over loot labels.
        bool inputAvailable = FloorLootInputAvailable &&
            !UIInputBlocker.IsMouseOverUI(mouse.X, mouse.Y);
        bool monsterHover = inputAvailable &&
            GetMonsterAtScreenPosition(mouse.X, mouse.Y) != null;
        inputAvailable &= !monsterHover;
        // Stored so that `GetFloorLootLabelAt` can check hits against the same inspect state the
        // labels were laid out with.
        _inspectFloorLoot = FloorLootPresentation.InspectHeld(Keyboard.GetState(), inputAvailable);

        // Viewport in label units; for example, a 1920-pixel width at scale 1.5 gives 1280.
        float width = Game.GraphicsDevice.Viewport.Width / scale;
        float height = Game.GraphicsDevice.Viewport.Height / scale;
        _floorLootFocus.BeginFrame();
        foreach (FloorItemRenderData source in _floorItemRenderCache)
        {
            FloorItem item = source.Item;
            if (!item.Alive || _worldState.GetFloorItem(item.UID) != item)
                continue;
            // In inspect mode, an unimportant item more than 14 units from the player on either
            // axis gets no label. Important items always qualify, and nothing is filtered when
            // there is no local player.
            if (_inspectFloorLoot && !source.Important)
            {
                Player? player = _worldState.LocalPlayer;
                if (player is not null && Math.Max(
                        Math.Abs(player.VisualX - item.VisualX),
                        Math.Abs(player.VisualY - item.VisualY)) > 14f)
                    continue;
            }

            string name = item.GetDisplayName();
            // The "* " prefix must match the one in the drawing loop below so the measure cache
            // key is the same string.
            if (PerformanceSettings.HighlightedLootTypes.Contains(item.ItemID))
                name = "* " + name;
            // Text is measured once per distinct name and cached, so the cache grows with each new
            // name seen.
            if (!_smallNameMeasureCache.TryGetValue(name, out Vector2 size))
                _smallNameMeasureCache[name] = size = font.MeasureString(name);
            // Label box: text width plus 12, capped at 260, and text height plus 8. For example,
            // text measuring 100x16 at scale 1 gives 112x24. The last argument is half the icon
            // size in label space.
            _floorLootFocus.Add(
                item.UID, source.ScreenPos.X / scale, source.ScreenPos.Y / scale,
                Math.Min(size.X / scale + 12f, 260f), size.Y / scale + 8f,
                source.Important, source.IconSize / scale / 2f);
        }

        // When input is unavailable the cursor is passed as -10000 so no label counts as pointed
        // at. The usable height leaves 170 units at the bottom but never drops below 100; for
        // example, 720 gives 550.
        _floorLootFocus.Arrange(inputAvailable ? mouse.X : -10000, inputAvailable ? mouse.Y : -10000,
            width, Math.Max(100f, height - 170f), _inspectFloorLoot);
        // Records the map so hit-testing rejects these labels after a map change until the next
        // draw.
        _floorLootLabelsMap = _worldState.CurrentMapID;

        ThemePalette palette = Game.Theme.Palette;
        foreach (FloorLootFocus.Label label in _floorLootFocus.Labels)
        {
            // While a monster is hovered, the label under the cursor is skipped so it does not
            // cover the monster.
            if (monsterHover && label.Contains(mouse.X, mouse.Y))
                continue;
            FloorItem? item = _worldState.GetFloorItem(label.UID);
            if (item == null || !item.Alive) continue;
            string name = item.GetDisplayName();
            if (PerformanceSettings.HighlightedLootTypes.Contains(item.ItemID))
                name = "* " + name;

            // Important loot is drawn in gold; the selected style is applied only while input is
            // available.
            Color color = FloorLootPresentation.IsImportant(
                item, PerformanceSettings.HighlightedLootTypes) ? palette.Gold : palette.InkDark;
            FloorLootLabelRenderer.Draw(batch, Game.Pixel, font, palette, label, name, color,
                inputAvailable && label.UID == _floorLootFocus.SelectedUID, scale);
        }

        // The hint appears only while inspecting or when a label is selected. If the layout
        // dropped labels, a count of hidden drops replaces either text.
        if (inputAvailable && (_inspectFloorLoot || _floorLootFocus.SelectedUID != 0))
        {
            string hint = _inspectFloorLoot
                ? "Left Alt: inspect loot | Alt + middle-click: highlight type"
                : "Hold Left Alt to inspect nearby loot";
            if (_floorLootFocus.HiddenLabelCount > 0)
                hint = $"{_floorLootFocus.HiddenLabelCount} more drops | Point to an item to inspect it";
            Vector2 hintSize = font.MeasureString(hint);
            // Centered in pixels but kept at least 8 from the left edge, and placed 150 label
            // units above the bottom. It is drawn twice: a black copy offset by one pixel, then
            // the text itself.
            Vector2 hintPos = new(Math.Max(8f, (width * scale - hintSize.X) / 2f), (height - 150f) * scale);
            font.DrawText(batch, hint, hintPos + Vector2.One, Color.Black);
            font.DrawText(batch, hint, hintPos, palette.InkDark);
        }
    }

    /// <summary>
    /// Picks the item under the cursor, labels included, and flips whether its item ID is
    /// highlighted. Settings are saved on every toggle.
    /// </summary>
    private void ToggleFloorLootHighlight(int mouseX, int mouseY)
    {
        FloorItem? item = GetFloorItemAtScreenPosition(mouseX, mouseY, 0, 0);
        if (item == null)
            return;

        // `Add` reports false when the type is already present, and that case becomes a removal.
        bool added = PerformanceSettings.HighlightedLootTypes.Add(item.ItemID);
        if (!added)
            PerformanceSettings.HighlightedLootTypes.Remove(item.ItemID);
        PerformanceSettings.Save();
        _screenNotification?.Show(added
            ? $"Always highlight: {item.GetDisplayName()}"
            : $"Highlight removed: {item.GetDisplayName()}");
    }

    /// <summary>
    /// Disposes any previous icons first so a reload does not leave old textures alive. Icons
    /// missing from disk come back null and are skipped; money without an icon then falls back to
    /// the icon loader or a drawn coin pile in `DrawFloorItems`.
    /// </summary>
    private void LoadFloorMoneyIcons(string contentRoot, Func<string, Texture2D?> textureLoader)
    {
        DisposeFloorMoneyIcons();
        uint[] ids = { 1090000, 1090010, 1090020, 1091000, 1091010, 1091020 };
        foreach (uint id in ids)
        {
            string path = Path.Combine(contentRoot, "items", "floor-money", $"{id}.dds");
            Texture2D? icon = textureLoader(path);
            if (icon != null)
                _floorMoneyIcons[id] = icon;
        }
        LogFile.Write($"[WorldScene] Loaded {_floorMoneyIcons.Count}/{ids.Length} classic floor money icons");
    }

    /// <summary>
    /// The dictionary owns these textures, so each is disposed before the entries are cleared.
    /// </summary>
    private void DisposeFloorMoneyIcons()
    {
        foreach (Texture2D icon in _floorMoneyIcons.Values)
            icon.Dispose();
        _floorMoneyIcons.Clear();
    }

    /// <summary>
    /// Only fresh, non-effect drops are queued, and only for their drop sound; the motion itself is
    /// computed from age on every draw.
    /// </summary>
    private void StartFloorLootPresentation(FloorItem item)
    {
        if (!item.IsFreshDrop || item.IsEffect)
            return;

        _pendingFloorLootSounds.Add(item);
    }

    /// <summary>
    /// Seconds since the drop spawned, from Stopwatch ticks; for example, half of
    /// `Stopwatch.Frequency` ticks gives 0.5.
    /// </summary>
    private static double GetFloorLootAge(FloorItem item) =>
        (Stopwatch.GetTimestamp() - item.DropSpawnTimestamp) / (double)Stopwatch.Frequency;

    /// <summary>
    /// Samples the drop animation from the drop origin, or from the current position when there is
    /// none, to the resting spot. The ground point is projected at height zero, and the returned
    /// point is lifted by the pose height times the zoom. `landingProgress` feeds the landing ring,
    /// which `DrawFloorItems` draws only while it is zero or more.
    /// </summary>
    private Vector2 GetFloorLootScreenPosition(FloorItem item, out Vector2 ground, out float landingProgress)
    {
        FloorLootPose pose = FloorLootAnimation.Sample(item.IsFreshDrop, GetFloorLootAge(item),
            item.UID,
            item.HasDropOrigin ? item.DropOriginX : item.VisualX,
            item.HasDropOrigin ? item.DropOriginY : item.VisualY,
            item.VisualX, item.VisualY);
        // The world point is negated before projection, matching how `WorldToScreen` is called
        // here.
        Vector2 world = _mapRenderer!.EntityToWorld(pose.X, pose.Y);
        ground = _characterModelManager!.WorldToScreen(-world.X, -world.Y, 0);
        landingProgress = pose.LandingProgress;
        return ground - new Vector2(0f, pose.Height * _mapRenderer.EffectiveZoom);
    }

    /// <summary>
    /// Plays queued drop sounds. A one-second window allows at most 4 sounds, and sounds must be at
    /// least 0.09 seconds apart.
    /// </summary>
    private void UpdateFloorLootPresentation()
    {
        long now = Stopwatch.GetTimestamp();
        // The window restarts once a full second has passed since it opened, which resets the
        // count.
        if ((now - _floorLootSoundWindow) / (double)Stopwatch.Frequency >= 1.0)
        {
            _floorLootSoundWindow = now;
            _floorLootSoundsInWindow = 0;
        }

        // Iterates backwards so `RemoveAt` does not skip the next entry.
        for (int i = _pendingFloorLootSounds.Count - 1; i >= 0; i--)
        {
            FloorItem item = _pendingFloorLootSounds[i];
            double age = GetFloorLootAge(item);
            // An item leaves the queue when it is gone or replaced, or when its age passes a delay
            // staggered by UID: 0.4 + (UID % 4) × 0.025. For example, UID 7 waits 0.475 seconds.
            if (!item.Alive || _worldState.GetFloorItem(item.UID) != item ||
                age >= 0.4 + (item.UID % 4) * 0.025)
            {
                _pendingFloorLootSounds.RemoveAt(i);
                Player? player = _worldState.LocalPlayer;
                // A removed item plays nothing if it is gone, older than 0.9 seconds, without a
                // local player, throttled, or more than 12 units from the player on either axis.
                if (!item.Alive || _worldState.GetFloorItem(item.UID) != item || age > 0.9 ||
                    player is null || _floorLootSoundsInWindow >= 4 ||
                    (now - _lastFloorLootSound) / (double)Stopwatch.Frequency < 0.09 ||
                    Math.Max(Math.Abs(player.VisualX - item.VisualX),
                             Math.Abs(player.VisualY - item.VisualY)) > 12f)
                    continue;

                _lastFloorLootSound = now;
                _floorLootSoundsInWindow++;
                SoundManager instance = SoundManager.Instance;
                ItemTypeData? itemType = ItemTypeLoader.GetItemType(item.ItemID);
                // Checked in order: money with its amount, CPS, gem, equipment, consumable, and
                // otherwise the generic item sound.
                if (item.IsMoney)
                    instance.PlayMoneyDrop(item.Amount);
                else if (item.IsCps)
                    instance.PlayMoneyDrop();
                else if (itemType?.IsGem == true)
                    instance.PlayGemDrop();
                else if (itemType?.IsEquipment == true)
                    instance.PlayEquipmentDrop();
                else if (itemType?.IsConsumable == true)
                    instance.PlayMedicineDrop();
                else
                    instance.PlayItemDrop();
            }
        }
    }

    /// <summary>
    /// Draws an 8x8 colored square with a one-pixel black border, 5 pixels below the given point.
    /// The caller must already have begun the batch.
    /// </summary>
    private void DrawFloorItemIndicator(SpriteBatch spriteBatch, Vector2 screenPos, FloorItem floorItem)
    {
        Texture2D? pixel = Game.Pixel; if (pixel == null) return;
        const int indicatorWidth = 8;
        const int indicatorHeight = 8;
        int indicatorX = (int)screenPos.X - indicatorWidth / 2;
        int indicatorY = (int)screenPos.Y + 5;

        spriteBatch.Draw(
            pixel,
            new Rectangle(indicatorX - 1, indicatorY - 1, indicatorWidth + 2, indicatorHeight + 2),
            Color.Black
        );

        Color indicatorColor = GetFloorItemColor(floorItem);
        spriteBatch.Draw(
            pixel,
            new Rectangle(indicatorX, indicatorY, indicatorWidth, indicatorHeight),
            indicatorColor
        );
    }

    /// <summary>
    /// Rebuilds `_floorItemRenderCache`, which is also the geometry used by labels and click
    /// hit-testing. It then draws three passes: shadows, then icons or markers (both alpha
    /// blended), then additive glows, rings and sparkles.
    /// </summary>
    private void DrawFloorItems(SpriteBatch spriteBatch, GameTime gameTime)
    {
        if (_characterModelManager == null || _mapRenderer == null)
            return;

        Texture2D? pixel = Game.Pixel;
        if (pixel == null)
            return;

        float floorItemZoom = _mapRenderer.EffectiveZoom;
        // Shadow size is 26x10 at zoom 1, scaled with zoom and never below one pixel.
        int indicatorWidth = Math.Max(1, (int)MathF.Round(26f * floorItemZoom));
        int indicatorHeight = Math.Max(1, (int)MathF.Round(10f * floorItemZoom));

        // Cull floor items outside the render distance or off screen so we don't resolve
        // icons for items that won't be drawn. The padding keeps the icons of slightly
        // clipped items from popping in/out at the edges.
        int renderDistance = PerformanceSettings.RenderDistance;
        // Without a local player, distances are measured from the origin.
        float playerVisualX = _worldState.LocalPlayer?.VisualX ?? 0f;
        float playerVisualY = _worldState.LocalPlayer?.VisualY ?? 0f;
        // Squared distances avoid a square root. A render distance of zero or less turns this
        // culling off.
        float renderDistanceSq = renderDistance * renderDistance;
        Viewport viewport = Game.GraphicsDevice.Viewport;
        // Padding is 80 pixels times the zoom, but never less than 80.
        int cullPad = (int)MathF.Ceiling(80f * Math.Max(1f, floorItemZoom));
        Rectangle screenCull = new Rectangle(-cullPad, -cullPad,
            viewport.Width + cullPad * 2, viewport.Height + cullPad * 2);
        // The cache is cleared and stamped with scale and map even when nothing ends up drawn, so
        // hit-testing never uses an older frame's geometry.
        _floorItemRenderCache.Clear();
        _floorLootRenderScale = PerformanceSettings.RenderScaleFloat;
        _floorLootRenderMap = _worldState.CurrentMapID;
        foreach (FloorItem floorItem in _worldState.FloorItems)
        {
            if (!floorItem.Alive || floorItem.IsEffect) continue;
            if (renderDistance > 0)
            {
                float itemDx = floorItem.VisualX - playerVisualX;
                float itemDy = floorItem.VisualY - playerVisualY;
                if (itemDx * itemDx + itemDy * itemDy > renderDistanceSq) continue;
            }
            Vector2 screenPos = GetFloorLootScreenPosition(
                floorItem, out Vector2 itemFloorPos, out float itemLandingProgress);
            // Cull early so off-screen drops skip the icon resolution.
            if (!screenCull.Contains(screenPos.ToPoint())) continue;

            Texture2D? iconTexture = null;
            // Money prefers its preloaded floor icon. Other items ask the icon loader by ID and
            // color, and a result that is not a `Texture2D` becomes null.
            if (floorItem.IsMoney && _floorMoneyIcons.TryGetValue(floorItem.ItemID, out Texture2D? moneyIcon))
                iconTexture = moneyIcon;
            else if (_floorItemIconLoader != null)
                iconTexture = _floorItemIconLoader.GetIcon(floorItem.ItemID, (int)floorItem.Color) as Texture2D;
            _floorItemRenderCache.Add(new FloorItemRenderData
            {
                ScreenPos = screenPos,
                GroundPos = itemFloorPos,
                LandingProgress = itemLandingProgress,
                Icon = iconTexture,
                Item = floorItem
            });
        }

        // Each entry is copied out, filled with opacity, importance, icon size and glow from the
        // item's age, and stored back by index.
        for (int i = 0; i < _floorItemRenderCache.Count; i++)
        {
            FloorItemRenderData source = _floorItemRenderCache[i];
            source.Opacity = 1f;
            source.Important = FloorLootPresentation.IsImportant(
                source.Item, PerformanceSettings.HighlightedLootTypes);
            double age = GetFloorLootAge(source.Item);
            source.IconSize = _floorLootFocus.IconSize(
                source.Item.IsFreshDrop, age, source.Important, floorItemZoom);
            source.Glow = _floorLootFocus.Glow(source.Item.IsFreshDrop, age, source.Important);
            _floorItemRenderCache[i] = source;
        }

        // With nothing visible, neither batch is begun.
        if (_floorItemRenderCache.Count == 0)
            return;

        // Total game time drives the halo pulse and the sparkle cycles.
        float floorLootSeconds = (float)gameTime.TotalGameTime.TotalSeconds;

        spriteBatch.Begin(
            sortMode: SpriteSortMode.Deferred,
            blendState: BlendState.AlphaBlend,
            samplerState: null,
            depthStencilState: null,
            rasterizerState: null,
            effect: null,
            transformMatrix: null
        );

        for (int i = 0; i < _floorItemRenderCache.Count; i++)
        {
            FloorItemRenderData source = _floorItemRenderCache[i];
            // The shadow is centered on the ground point and sits half the icon size below it,
            // raised by half its own height and 4 × zoom.
            int shadowX = (int)source.GroundPos.X - indicatorWidth / 2;
            int shadowY = (int)(source.GroundPos.Y + source.IconSize / 2f -
                indicatorHeight / 2 - 4f * floorItemZoom);
            // The shadow texture is drawn at 50% opacity. Without it, a 22x6 black rectangle
            // offset by (2,2) is drawn at 30%.
            if (_shadowTexture != null)
                spriteBatch.Draw(_shadowTexture, new Rectangle(shadowX, shadowY, indicatorWidth, indicatorHeight), Color.White * (0.5f * source.Opacity));
            else
                DrawLootRectangle(spriteBatch, pixel, new Vector2(shadowX, shadowY), 2f, 2f, 22f, 6f,
                    Color.Black * (0.3f * source.Opacity), floorItemZoom);
        }

        for (int i = 0; i < _floorItemRenderCache.Count; i++)
        {
            FloorItemRenderData source = _floorItemRenderCache[i];
            int iconSize = Math.Max(1, (int)MathF.Round(source.IconSize));
            // The icon is centered on the lifted screen point. Money and CPS without an icon get a
            // coin pile; anything else gets a 12x12 brown square framing an 8x8 square in the item
            // color.
            if (source.Icon != null)
            {
                int iconX = (int)source.ScreenPos.X - iconSize / 2;
                int iconY = (int)source.ScreenPos.Y - iconSize / 2;
                spriteBatch.Draw(source.Icon, new Rectangle(iconX, iconY, iconSize, iconSize), Color.White * source.Opacity);
            }
            else if (source.Item.IsMoney || source.Item.IsCps)
            {
                DrawFloorCoinPile(spriteBatch, pixel, source.ScreenPos, source.Item.IsCps, source.Opacity, floorItemZoom);
            }
            else
            {
                Vector2 markerOrigin = source.ScreenPos;
                DrawLootRectangle(spriteBatch, pixel, markerOrigin, -6f, -6f, 12f, 12f,
                    new Color(62, 46, 25) * source.Opacity, floorItemZoom);
                DrawLootRectangle(spriteBatch, pixel, markerOrigin, -4f, -4f, 8f, 8f,
                    GetFloorItemColor(source.Item) * source.Opacity, floorItemZoom);
            }
        }

        spriteBatch.End();

        // Additive blending brightens what lies beneath, so halos and motes read as light.
        spriteBatch.Begin(
            sortMode: SpriteSortMode.Deferred,
            blendState: BlendState.Additive,
            samplerState: SamplerState.LinearClamp,
            depthStencilState: null,
            rasterizerState: null,
            effect: null,
            transformMatrix: null
        );

        // Per-item glows: an additive halo behind glowing icons plus small sparkle
        // motes, sharing one begin/end for the whole batch so the per-item cost is
        // just a few extra Draw calls.
        for (int i = 0; i < _floorItemRenderCache.Count; i++)
        {
            FloorItemRenderData fid = _floorItemRenderCache[i];

            // Landing ring: eight beads spread outward from the ground position
            // while the drop lands.
            if (fid.LandingProgress >= 0f)
            {
                // The ring fades as `burst` grows. Bead k sits at k × 45° on an ellipse whose
                // radii grow from 5x3 to 28x15; for example, at burst 0.5 they are 16.5x9.
                float burst = fid.LandingProgress;
                Color ringColor = (fid.Item.IsMoney ? Color.LightGoldenrodYellow : Color.White) *
                    ((1f - burst) * fid.Opacity);
                // Each bead is a 3x3 rectangle centered on its ring position.
                for (int ringBead = 0; ringBead < 8; ringBead++)
                {
                    float angle = ringBead * MathF.Tau / 8f;
                    Vector2 ringPos = fid.GroundPos + new Vector2(
                        MathF.Cos(angle) * (5f + 23f * burst),
                        MathF.Sin(angle) * (3f + 12f * burst)) * floorItemZoom;
                    DrawLootRectangle(spriteBatch, pixel, ringPos, -1f, -1f, 3f, 3f, ringColor,
                        floorItemZoom);
                }
            }

            if (fid.Icon != null && fid.Glow > 0f)
            {
                // Halo behind the icon. Subtle sine pulse keeps it from feeling sterile.
                float phase = (fid.Item.UID % 100u) * 0.1f;
                // The pulse phase comes from UID % 100, so neighboring items pulse out of step.
                // Alpha swings between 0.65 and 1.0 times `Glow`, and the halo is the icon redrawn
                // 4 × zoom larger.
                float pulse = 0.5f + 0.5f * (float)Math.Sin(floorLootSeconds * 2.5f + phase);
                float alpha = fid.Glow * (0.65f + 0.35f * pulse);
                int haloSize = Math.Max(1, (int)MathF.Round(fid.IconSize + 4f * floorItemZoom));
                int haloX = (int)fid.ScreenPos.X - haloSize / 2;
                int haloY = (int)fid.ScreenPos.Y - haloSize / 2;
                spriteBatch.Draw(fid.Icon,
                    new Rectangle(haloX, haloY, haloSize, haloSize),
                    Color.White * (alpha * fid.Opacity));
            }

            // Items without glow get no sparkles, though the landing ring above is still drawn.
            if (fid.Glow <= 0f)
                continue;

            // Sparkle motes: up to four overlapping cycles, seeded per item so the same
            // drops sparkle in the same pattern across frames. Important drops use a
            // slower cadence and a shorter rise.
            float cycle = fid.Important ? 0.65f : 0.18f;
            // A mote spawns in a cycle only when its roll is at most `density`, and lives for
            // `cycleAge` seconds.
            float density = 0.35f;
            float cycleAge = 0.5f;
            float lift = fid.Important ? 18f : 28f;
            // Layer k looks back to cycle `currentCycle - k`. With 0.18-second cycles, a
            // 0.5-second mote can outlive about three cycles, so four layers cover every live
            // mote; with 0.65, only the last two can be alive.
            int currentCycle = (int)(floorLootSeconds / cycle);
            for (int layer = 0; layer < 4; layer++)
            {
                int cycleIdx = currentCycle - layer;
                if (cycleIdx < 0) continue;

                // The seed depends only on UID and cycle index, so a given cycle always gives the
                // same mote. The low 16 bits make a roll from 0 to 1, letting roughly 35% of
                // cycles spawn one.
                uint seed = (fid.Item.UID * 2654435761u) ^ (uint)(cycleIdx * unchecked((int)0x85EBCA77));
                float roll = (seed & 0xFFFFu) / 65535f;
                if (roll > density) continue;

                float baseTime = cycleIdx * cycle;
                float age = floorLootSeconds - baseTime;
                if (age < 0f || age > cycleAge) continue;

                float t = age / cycleAge;
                // Other seed bytes set the horizontal offset (−16 to 16), the rise speed factor
                // (0.8 to 1.2) and the sway phase (0 to 6.28).
                float xOff = ((seed >> 16) & 0xFFu) / 255f * 32f - 16f;
                float speedScale = ((seed >> 8) & 0xFFu) / 255f * 0.4f + 0.8f;
                float phaseOff = ((seed >> 24) & 0xFFu) / 255f * 6.28f;

                // Motes start 6 × zoom below the icon center, sway by ±2 units and rise by `lift`
                // × speed × t.
                float pooY = fid.ScreenPos.Y + 6f * floorItemZoom;
                float pooX = fid.ScreenPos.X + (xOff + (float)Math.Sin(floorLootSeconds * 3f + phaseOff) * 2f) * floorItemZoom;
                float py = pooY - t * lift * speedScale * floorItemZoom;

                // Fades in over the first fifth of the mote's life and out over the last third;
                // for example, at t = 0.1, alpha is 0.5 × 1 = 0.5.
                float fadeIn = Math.Min(t * 5f, 1f);
                float fadeOut = Math.Min((1f - t) * 3f, 1f);
                float segAlpha = fadeIn * fadeOut;

                // A flicker between 0.4 and 1.0 multiplies the alpha, and motes that end up below
                // 0.1 are skipped.
                float pullAlpha = 0.7f + 0.3f *
                    (float)Math.Sin(floorLootSeconds * 8f + phaseOff);
                segAlpha *= pullAlpha * fid.Opacity;
                if (segAlpha < 0.1f) continue;

                // Star size is 2 at both ends of the life and 4 at the middle.
                float starPulse = (float)Math.Sin(t * Math.PI);
                int starSize = 2 + (int)(starPulse * 2f);

                Color gold = Color.Lerp(Color.White, Color.LightYellow, 0.3f) * segAlpha;
                Vector2 gluePos = new Vector2(pooX, py);
                DrawLootRectangle(spriteBatch, pixel, gluePos, -1f, -1f, 2f, 2f, gold, floorItemZoom);
                // Cross arms appear only when size reaches 3, that is while the sine is at least
                // 0.5 (t between 1/6 and 5/6).
                if (starSize >= 3)
                {
                    DrawLootRectangle(spriteBatch, pixel, gluePos, -starSize / 2f, 0f, starSize, 1f, gold * 0.7f, floorItemZoom);
                    DrawLootRectangle(spriteBatch, pixel, gluePos, 0f, -starSize / 2f, 1f, starSize, gold * 0.7f, floorItemZoom);
                }

                // A one-pixel white core is drawn last, on top of the mote.
                DrawLootRectangle(spriteBatch, pixel, gluePos, 0f, 0f, 1f, 1f, Color.White * segAlpha, floorItemZoom);
            }
        }

        spriteBatch.End();
    }

    /// <summary>
    /// Returns the floor item under the cursor. A monster takes priority, then a label when
    /// `includeLabels` is set, then the nearest icon in this frame's cached geometry within its
    /// radius.
    /// </summary>
    private FloorItem? GetFloorItemAtScreenPosition(int mouseX, int mouseY, int worldX, int worldY
        , bool includeLabels = true)
    {
        if (_mapRenderer == null || _characterModelManager == null)
            return null;
        if (GetMonsterAtScreenPosition(mouseX, mouseY) != null)
            return null;
        // Callers pass false for `includeLabels` to test icons only.
        if (includeLabels)
        {
            FloorItem? labelTarget = GetFloorLootLabelAt(mouseX, mouseY);
            if (labelTarget != null)
                return labelTarget;
        }
        // Use the same geometry computed this frame so clicks match what's on screen.
        if (_floorLootRenderMap != _worldState.CurrentMapID)
            return null;

        // The map check above rejects geometry cached for another map.
        FloorItem? closest = null;
        float minDistance = float.MaxValue;
        float scale = _floorLootRenderScale;
        // Cached positions are in render pixels and are multiplied by the inverse render scale to
        // match mouse coordinates. A near-zero scale falls back to 1.
        float inverseScale = scale > 0.001f ? 1f / scale : 1f;

        foreach (FloorItemRenderData source in _floorItemRenderCache)
        {
            FloorItem floorItem = source.Item;
            if (!floorItem.Alive || floorItem.IsEffect || _worldState.GetFloorItem(floorItem.UID) != floorItem)
                continue;

            // Radius is half the icon plus 4, and at least 8; for example, a 32-pixel icon at
            // scale 1 gives 20.
            float interactionRadius = Math.Max(8f, source.IconSize * inverseScale / 2 + 4);
            float radiusSquared = interactionRadius * interactionRadius;
            Vector2 screen = source.ScreenPos * inverseScale;
            float deltaX = mouseX - screen.X;
            float deltaY = mouseY - screen.Y;
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;
            // The `>=` keeps the first cached item when two are equally close.
            if (distanceSquared > radiusSquared || distanceSquared >= minDistance)
                continue;

            closest = floorItem;
            minDistance = distanceSquared;
        }

        return closest;
    }

    /// <summary>
    /// Offsets and size are given in unscaled units, multiplied by `scale` around `origin` and
    /// rounded. Width and height stay at least one pixel; for example, origin x 100, x −6 and width
    /// 12 at scale 2 give left 88 and width 24.
    /// </summary>
    private static void DrawLootRectangle(
        SpriteBatch batch,
        Texture2D texture,
        Vector2 origin,
        float x,
        float y,
        float width,
        float height,
        Color color,
        float scale)
    {
        batch.Draw(texture, new Rectangle(
            (int)MathF.Round(origin.X + x * scale),
            (int)MathF.Round(origin.Y + y * scale),
            Math.Max(1, (int)MathF.Round(width * scale)),
            Math.Max(1, (int)MathF.Round(height * scale))), color);
    }
}
