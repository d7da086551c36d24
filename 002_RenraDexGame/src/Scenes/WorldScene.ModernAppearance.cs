/*
 * Draws a mesh viewer panel and drives the modern player appearance pipeline for the world scene.
 * The panel lays out a filtered mesh list, a 3D preview render target and its buttons from shared
 * viewer fields. For modern appearances, InitializeModernAppearance starts loading the catalog in
 * the background, and TryCompleteModernCatalog polls for it and builds the renderer.
 * TryNegotiateModernAppearance then sends capabilities once, and
 * HandleModernAppearanceCapabilities opens a session on acknowledgement and spawns known players.
 * From then on snapshots update each player's look and locomotion tuning, while
 * UpdateModernAppearance retries negotiation each frame and reports state to _modernAdmission.
 * ResetModernAppearanceSession clears the request and negotiation flags so the whole exchange can
 * run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Modern;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Builds the panel top to bottom with a running yPos: title, filter box, a window of
    /// MeshViewerVisibleItems rows starting at _meshViewerScrollOffset, counts, a square preview,
    /// an info line and buttons. It returns at once while the viewer is hidden. Every position is a
    /// fixed offset from _meshViewerX and _meshViewerY.
    /// </summary>
    private void DrawMeshViewerPanel(SpriteBatch spriteBatch)
    {
        if (!_showMeshViewer) return;

        var font = Game.FontSystem.GetFont(13);
        var smallFont = Game.FontSystem.GetFont(11);
        int panelHeight = GetMeshViewerHeight();

        // Main panel background
        int leftMargin = _meshViewerX + 8;
        int contentWidth = MeshViewerWidth - 16;
        // Without a theme a default palette is used, so the panel still draws.
        var palette = Theme?.Palette ?? new UI.ThemePalette();
        UI.ProceduralUI.DrawPanel(
            spriteBatch, Game.Pixel,
            new Rectangle(_meshViewerX, _meshViewerY, MeshViewerWidth, panelHeight),
            palette, Theme?.PanelEffect);

        // Title cartouche plate
        UI.ProceduralUI.DrawCartouche(
            spriteBatch, Game.Pixel,
            new Rectangle(_meshViewerX + 4, _meshViewerY + 1, 304, MeshViewerFilterHeight),
            palette, "Mesh Viewer (F11)", font, icon: UI.UiIcon.Appearance);

        // Count label (right-aligned inside title)
        int totalCount = _meshViewerEntries?.Count ?? 0;
        // The total is placed 80 px left of the panel's right edge, on the title strip.
        smallFont.DrawText(spriteBatch, $"{totalCount} meshes", new Vector2(_meshViewerX + MeshViewerWidth - 80, _meshViewerY + 7), Color.Gray);

        // The filter box starts 36 px below the panel top, under the title cartouche.
        int yPos = _meshViewerY + 28 + 8;

        // Filter input box
        bool focused = _meshViewerFilterFocused;
        // A blue border marks keyboard focus; otherwise it is grey.
        Color filterBorder = focused ? new Color(100, 150, 255) : new Color(80, 80, 100);
        spriteBatch.Draw(Game.Pixel, new Rectangle(leftMargin, yPos, contentWidth, MeshViewerFilterHeight), filterBorder);

        // Filter background
        spriteBatch.Draw(Game.Pixel, new Rectangle(leftMargin + 1, yPos + 1, contentWidth - 2, 24),
                       new Color(20, 20, 30));

        // An empty, unfocused filter shows the hint text. A focused filter gets a "|" caret
        // appended, so typing "tree" shows "tree|" and an empty focused box shows just "|".
        string searchText = string.IsNullOrEmpty(_meshViewerFilterText) ? (focused ? "|" : "Filter: type to search...") : _meshViewerFilterText + (focused ? "|" : "");
        // Only the hint is dimmed; typed text and the lone caret are white.
        Color searchColor = string.IsNullOrEmpty(_meshViewerFilterText) && !focused ? Color.DarkGray : Color.White;
        smallFont.DrawText(spriteBatch, searchText, new Vector2(leftMargin + 6, yPos + 6), searchColor);

        // Moves past the filter box and its gap.
        yPos += 34;

        // List background
        int listHeight = MeshViewerVisibleItems * MeshViewerItemHeight;
        spriteBatch.Draw(Game.Pixel, new Rectangle(leftMargin, yPos, contentWidth, listHeight),
                       new Color(15, 15, 25));

        // Draw filtered mesh items
        if (_meshViewerFiltered != null)
        {
            // Clamps the row count to the entries left after the scroll offset. For example, 5
            // filtered entries at offset 3 give 2 rows. An offset past the end gives a negative
            // count, and then the loop draws nothing.
            int visibleCount = Math.Min(MeshViewerVisibleItems, _meshViewerFiltered.Count - _meshViewerScrollOffset);
            for (int i = 0; i < visibleCount; i++)
            {
                // itemIndex is absolute in the filtered list, which matches how
                // _meshViewerSelectedIndex is compared.
                int itemIndex = _meshViewerScrollOffset + i;
                var entry = _meshViewerFiltered[itemIndex];
                int itemY = yPos + (i * MeshViewerItemHeight);

                // Highlight selected
                if (itemIndex == _meshViewerSelectedIndex)
                {
                    spriteBatch.Draw(Game.Pixel, new Rectangle(leftMargin, itemY, contentWidth, MeshViewerItemHeight),
                                   new Color(60, 80, 120));
                }
                else if (i % 2 == 1)
                {
                    // Striping follows the visible row, not the absolute index, so the stripe
                    // pattern stays fixed on screen while scrolling.
                    spriteBatch.Draw(Game.Pixel, new Rectangle(leftMargin, itemY, contentWidth, MeshViewerItemHeight),
                                   new Color(20, 20, 32));
                }

                // Mesh ID
                smallFont.DrawText(spriteBatch, entry.Key.ToString(), new Vector2(leftMargin + 4, itemY + 2),
                                  new Color(200, 200, 100));

                // Source entity name
                string sourceName = entry.Value;
                // Long names keep their last 35 characters behind "...", 38 characters in total. A
                // 50-character name loses its first 15.
                if (sourceName.Length > 38) sourceName = "..." + sourceName[^35..];
                smallFont.DrawText(spriteBatch, sourceName, new Vector2(leftMargin + 70, itemY + 2),
                                  Color.LightGray);
            }

            // Scrollbar
            if (_meshViewerFiltered.Count > MeshViewerVisibleItems)
            {
                // Gives 0 at the top and 1 when the last page is shown. Math.Max keeps the divisor
                // at least 1.
                float scrollPercent = (float)_meshViewerScrollOffset / Math.Max(1, _meshViewerFiltered.Count - MeshViewerVisibleItems);
                // The thumb height is proportional to the visible share of the list, but never
                // shorter than one row. With a 200 px list, 10 visible rows and 40 entries, it is
                // 200*10/40 = 50 px.
                int barHeight = Math.Max(MeshViewerItemHeight, (listHeight * MeshViewerVisibleItems) / _meshViewerFiltered.Count);
                // The thumb moves over listHeight minus its own height, so at 100% it ends flush
                // with the list bottom.
                int barY = yPos + (int)((listHeight - barHeight) * scrollPercent);
                spriteBatch.Draw(Game.Pixel, new Rectangle(leftMargin + contentWidth - 6, barY, 4, barHeight),
                               new Color(100, 100, 120, 180));
            }
        }

        // Skips the list and an 8 px gap.
        yPos += listHeight + 8;

        // Results count
        int filteredCount = _meshViewerFiltered?.Count ?? 0;
        smallFont.DrawText(spriteBatch, $"Showing {filteredCount} / {totalCount}", new Vector2(leftMargin, yPos + 1), Color.Gray);
        yPos += MeshViewerFilterHeight;

        // Preview area - rendered 3D mesh
        int previewCenterX = _meshViewerX + (MeshViewerWidth / 2);
        // Centres the square preview horizontally in the panel.
        int previewX = previewCenterX - (MeshViewerPreviewSize / 2);
        
        // Preview border
        spriteBatch.Draw(Game.Pixel, new Rectangle(previewX - 1, yPos - 1, MeshViewerPreviewSize + 2, MeshViewerPreviewSize + 2),
                       new Color(60, 60, 80));
        
        // Draw the 3D preview render target
        if (_meshViewerPreviewRT != null && !_meshViewerPreviewRT.IsDisposed && _meshViewerPreviewMeshId > 0)
        {
            // The render target is shown only when it exists, is not disposed and a mesh id above
            // zero is set; otherwise the placeholder below is drawn.
            spriteBatch.Draw(_meshViewerPreviewRT, 
                new Rectangle(previewX, yPos, MeshViewerPreviewSize, MeshViewerPreviewSize), 
                Color.White);
        }
        else
        {
            // Placeholder when no mesh selected
            spriteBatch.Draw(Game.Pixel, new Rectangle(previewX, yPos, MeshViewerPreviewSize, MeshViewerPreviewSize),
                new Color(20, 20, 30));
            // The hint text sits at fixed offsets inside the preview square.
            smallFont.DrawText(spriteBatch, "Select a mesh to preview", new Vector2(previewX + 60, yPos + 130),
                Color.DarkGray);
        }
        
        yPos += MeshViewerPreviewSize + 8;

        // Mesh info display (selected mesh ID and triangle count)
        if (_meshViewerPreviewMeshId > 0 && _meshViewerFiltered != null && _meshViewerSelectedIndex >= 0 && _meshViewerSelectedIndex < _meshViewerFiltered.Count)
        {
            // The info text comes from the selected list entry, guarded by the index range check,
            // while the preview comes from _meshViewerPreviewMeshId.
            var selectedEntry = _meshViewerFiltered[_meshViewerSelectedIndex];
            string info = $"ID: {selectedEntry.Key}  {selectedEntry.Value}";
            if (_meshViewerCachedModel != null)
            {
                int totalTris = 0;
                foreach (var m in _meshViewerCachedModel.Meshes)
                    totalTris += m.PrimitiveCount * 3;
                // Multiplying by 3 and then dividing by 3 makes the shown number the sum of
                // PrimitiveCount. Meshes with 100 and 50 primitives give 450 / 3 = 150.
                info += $"  Tris: {totalTris / 3}";
            }
            smallFont.DrawText(spriteBatch, info, new Vector2(leftMargin, yPos + 1), Color.LightGray);
        }
        yPos += MeshViewerFilterHeight;

        // Control buttons
        int toggleBtnWidth = 110;
        // The toggle turns green while auto-rotate is on and red otherwise.
        var toggleColor = _meshViewerAutoRotate ? new Color(60, 100, 60) : new Color(80, 60, 60);
        DrawMeshViewerButton(spriteBatch, smallFont, _meshViewerAutoRotate ? "Rotate: ON" : "Rotate: OFF",
            leftMargin, yPos, toggleBtnWidth, 28, toggleColor);
        
        // Previous / Next buttons
        int navStart = leftMargin + contentWidth - 140;
        DrawMeshViewerButton(spriteBatch, smallFont, "<< Prev", navStart, yPos, 65, 28, null);
        DrawMeshViewerButton(spriteBatch, smallFont, "Next >>", navStart + 70, yPos, 65, 28, null);
    }
    
    /// <summary>
    /// Draws a filled button with a light top edge, a dark bottom edge and white text at a fixed
    /// inset. A null colour uses the default blue-grey.
    /// </summary>
    private void DrawMeshViewerButton(SpriteBatch spriteBatch, SpriteFontBase font, string text, int x, int y, int width, int height, Color? bgColor = null)
    {
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, y, width, height), bgColor ?? new Color(50, 60, 80));
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, y, width, 1), new Color(100, 100, 120));
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, y + height - 1, width, 1), new Color(30, 30, 40));
        font.DrawText(spriteBatch, text, new Vector2(x + 8, y + 7), Color.White);
    }

    /// <summary>
    /// Draws a 1 px outline as four strips; the corner pixels are drawn twice.
    /// </summary>
    private void DrawMeshViewerBorder(SpriteBatch spriteBatch, int x, int y, int w, int h, Color color)
    {
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, y, w, 1), color);
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, y + h - 1, w, 1), color);
        spriteBatch.Draw(Game.Pixel, new Rectangle(x, y, 1, h), color);
        spriteBatch.Draw(Game.Pixel, new Rectangle(x + w - 1, y, 1, h), color);
    }
    /// <summary>
    /// Marks world catalogs as not ready, disposes any earlier preparation and starts a new one on
    /// visuals.json under the content root. TryCompleteModernCatalog collects the result.
    /// </summary>
    private void InitializeModernAppearance()
    {
        _worldCatalogsReady = false;
        string catalogPath = System.IO.Path.Combine(Game.Content.RootDirectory, "models", "modern", "players", "visuals.json");
        _modernCatalogPreparation?.Dispose();
        _modernCatalogPreparation = new ModernPlayerCatalogPreparation();
        _modernCatalogPreparation.Begin(Game.Content.RootDirectory, catalogPath);
    }

    /// <summary>
    /// Returns false while the preparation is still pending. It returns true once the preparation
    /// has finished, whether it succeeded or failed, or when there is nothing to wait for. After
    /// finishing, the preparation is disposed and cleared, so later calls return true at once.
    /// </summary>
    private bool TryCompleteModernCatalog()
    {
        if (_modernCatalogPreparation == null) return true;
        try
        {
            if (!_modernCatalogPreparation.TryTake(out var catalog)) return false;

            // A missing catalog is a failure only if content was expected; otherwise the existing
            // appearances stay in use.
            if (catalog == null)
            {
                if (_modernRegistryExpected)
                    FailModernAdmission("Installed character content is missing. Restore it with the launcher.");
                else
                    LogFile.Write("[ModernAppearance] No installed player registry; existing appearances remain available.");
            }
            else
            {
                // Once a registry has loaded, a later missing or broken catalog is treated as a
                // failure.
                _modernRegistryExpected = true;
                _modernAdmission.Require();
                _modernPlayers = new ModernPlayerAppearanceRenderer(Game.GraphicsDevice, catalog);
                // Routes the renderer's calibrated footsteps to the run or walk sound.
                _modernPlayers.CalibratedFootstep += running =>
                {
                    if (running) RenraDex.Game.Audio.SoundManager.Instance.PlayRun();
                    else RenraDex.Game.Audio.SoundManager.Instance.PlayWalk();
                };
                LogFile.Write($"[ModernAppearance] Registry loaded: {_modernPlayers.Registry.CatalogRevision}; bodies=[{string.Join(",", _modernPlayers.Registry.Bodies.Select(b => b.LegacyBody))}]");
                _modernPlayers.StartBootstrap();
                // May return early when there is no player, connection or item data yet;
                // UpdateModernAppearance retries it every frame.
                TryNegotiateModernAppearance();
            }
        }
        catch (Exception ex)
        {
            // Any exception while building the renderer disposes what was created and fails
            // admission. The disposal of the preparation after the catch still runs.
            _modernRegistryExpected = true;
            LogFile.Write("[ModernAppearance] Invalid installed content: " + ex);
            _modernPlayers?.Dispose();
            _modernPlayers = null;
            FailModernAdmission("Character content could not be prepared. Retry or update through the launcher.");
        }
        _modernCatalogPreparation.Dispose();
        _modernCatalogPreparation = null;
        return true;
    }

    private void TryNegotiateModernAppearance()
    {
        // Negotiation happens at most once per session, because of the requested flag. It also
        // needs a renderer, no admission failure, a local player, a live connection and loaded
        // item types.
        if (_modernPlayers == null || _modernAdmission.Failure != null ||
            _modernAppearanceRequested || _worldState.LocalPlayer == null ||
            !_networkManager.IsConnected || !ItemTypeLoader.IsLoaded)
            return;
        // Gameplay validation runs once per renderer. Each item id maps to its equipment slot as a
        // byte, or to null when the item is unknown.
        if (!_modernGameplayValidated)
        {
            try
            {
                _modernPlayers.Registry.ValidateGameplay(id =>
                {
                    var itemType = ItemTypeLoader.GetItemType(id);
                    // The cast through ushort to byte keeps only the low 8 bits of the slot value.
                    return itemType == null ? null : (byte)(ushort)itemType.EquipmentSlot;
                }, GameItem.IsTwoHanded);
                _modernGameplayValidated = true;
            }
            catch (InvalidDataException ex)
            {
                LogFile.Write("[ModernAppearance] Invalid gameplay mapping: " + ex.Message);
                // Disposing and clearing the renderer makes every later call stop at the first
                // guard.
                _modernPlayers.Dispose();
                _modernPlayers = null;
                FailModernAdmission("Character content does not match the installed items. Update through the launcher.");
                return;
            }
        }
        // Advertises the local catalog revision so the server can compare it with its own.
        byte[] request = ModernAppearanceProtocol.EncodeCapabilities(
            new ModernAppearanceCapabilities(false, Guid.Empty, _modernPlayers.Registry.CatalogRevision));
        _networkManager.SendRaw(request);
        // The flag is set only after sending, so a skipped attempt is retried on the next frame.
        _modernAppearanceRequested = true;
        LogFile.Write("[ModernAppearance] Capabilities requested: " + _modernPlayers.Registry.CatalogRevision);
    }

    private void HandleModernAppearanceCapabilities(PacketReader reader)
    {
        // Capabilities are handled only after a request and before negotiation completes; later
        // copies are ignored.
        if (_modernPlayers == null || !_modernAppearanceRequested || _modernAppearanceNegotiated)
            return;
        try
        {
            var capabilities = ModernAppearanceProtocol.DecodeCapabilities(reader.Buffer);
            // A reply without acknowledgement leaves negotiation open, so a later reply can still
            // complete it.
            if (!capabilities.Acknowledgement)
                return;
            // The session is opened with the server's epoch and revision before any actor is
            // spawned.
            _modernAppearances.BeginSession(capabilities.Epoch, capabilities.CatalogRevision);
            _modernAppearanceNegotiated = true;
            LogFile.Write("[ModernAppearance] Server acknowledged: " + capabilities.CatalogRevision);

            // This must come after the negotiated flag is set, because ModernAppearanceSpawn
            // returns early until then.
            Player local = _worldState.LocalPlayer;
            if (local != null)
                ModernAppearanceSpawn(local.UID);
            foreach (var player in _worldState.Players)
                ModernAppearanceSpawn(player.UID);
            // On a revision mismatch the session stays negotiated, but a content update is
            // requested and admission fails.
            if (capabilities.CatalogRevision != _modernPlayers.Registry.CatalogRevision)
            {
                RequestModernContentUpdate();
                _modernProtocolFailure =
                    "The server requires newer character content. Update through the launcher.";
                FailModernAdmission(_modernProtocolFailure);
            }
        }
        catch (InvalidDataException ex)
        {
            LogFile.Write("[ModernAppearance] Invalid negotiation: " + ex.Message);
        }
    }

    /// <summary>
    /// Accepts a snapshot only after negotiation. The presentation resolve drives logging of the
    /// fallback and the content-update check, while the full resolve is used only to log why the
    /// full look is unavailable.
    /// </summary>
    private void HandleModernAppearanceSnapshot(PacketReader reader)
    {
        if (!_modernAppearanceNegotiated || _modernPlayers == null)
            return;
        try
        {
            var snapshot = ModernAppearanceProtocol.DecodeSnapshot(reader.Buffer);
            // TryAccept filters out stale or repeated snapshots before any resolving.
            if (!_modernAppearances.TryAccept(snapshot))
                return; // Duplicate, out-of-order, or incompatible.
            var partial = _modernPlayers.Registry.ResolveForPresentation(snapshot);
            var full = _modernPlayers.Registry.Resolve(snapshot);
            if (!full.Ready)
            {
                LogFile.Write($"[ModernAppearance] Actor={snapshot.ActorUid} partial={partial.Ready} unavailable={full.Reason} items=[{string.Join(",", snapshot.Items.Select(i => $"{i.Slot}:{i.ItemId}"))}]");
            }

            // Reports whether the body stands in for hair that has no mapping. It is used only for
            // logging.
            bool usesBodyHair = partial.Body is { } body && !body.HairStyles.ContainsKey(snapshot.Hair) && body.UseBodyForUnmappedHair;
            LogFile.Write($"[ModernAppearance] Actor={snapshot.ActorUid} body={snapshot.LegacyBody} hair={snapshot.Hair} modern={partial.Ready} reason={partial.Reason} bodyHairFallback={usesBodyHair} items=[{string.Join(",", snapshot.Items.Select(i => i.ItemId))}]");
            var player = _worldState.GetPlayer(snapshot.ActorUid);
            // A snapshot for an unknown player drops that actor from the renderer instead of
            // keeping a stale look.
            if (player != null)
            {
                ApplyApprovedLocomotionTuning(player, snapshot);
                _modernPlayers.UpdateAppearance(player, snapshot);
            }
            else _modernPlayers.Remove(snapshot.ActorUid);
            // A reason with this prefix means the installed content does not match the server,
            // which fails admission after the snapshot has been applied.
            if (partial.Reason.StartsWith("content-update-required:", StringComparison.Ordinal))
            {
                RequestModernContentUpdate();
                _modernProtocolFailure =
                    "Character content does not match the server. Update through the launcher.";
                FailModernAdmission(_modernProtocolFailure);
            }
        }
        catch (InvalidDataException ex)
        {
            LogFile.Write("[ModernAppearance] Invalid snapshot: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips monsters, civilians and any player seen before negotiation. The HashSet Add makes
    /// Spawn run once per uid, while the tuning is reapplied on every call with the current
    /// snapshot, which may be null.
    /// </summary>
    private void ModernAppearanceSpawn(uint uid)
    {
        var player = _worldState.GetPlayer(uid);
        if (player == null || player.IsMonster || player.IsCivilian) return;
        if (!_modernAppearanceNegotiated) return;
        if (_modernVisibleActors.Add(uid))
            _modernAppearances.Spawn(uid);
        ApplyApprovedLocomotionTuning(player, _modernAppearances.Get(uid));
    }

    private void ApplyApprovedLocomotionTuning(
        Player player,
        ModernAppearanceSnapshot? snapshot)
    {
        // Tuning is approved only when a snapshot exists, fully resolves, and matches the player's
        // current body and transformation. Otherwise the default is used; for example, a player
        // whose TransformationID no longer equals the snapshot's gets the default.
        player.ApprovedLocomotionTuning =
            snapshot != null &&
            (_modernPlayers?.Registry.Resolve(snapshot).Ready ?? false) &&
            snapshot.LegacyBody == player.Body &&
            snapshot.Transformation == player.TransformationID
                ? PlayerLocomotionTuning.ForAppearance(snapshot)
                : PlayerLocomotionTuning.Default;
    }

    /// <summary>
    /// Undoes everything tied to one uid: visual rotation, tuning, the visible set, the snapshot
    /// store and the renderer actor.
    /// </summary>
    private void ModernAppearanceRemove(uint uid)
    {
        _characterModelManager?.RemoveVisualRotation(uid);
        var player = _worldState.GetPlayer(uid);
        if (player != null) player.ApprovedLocomotionTuning = PlayerLocomotionTuning.Default;
        _modernVisibleActors.Remove(uid);
        _modernAppearances.Remove(uid);
        _modernPlayers?.Remove(uid);
    }

    private void ClearModernAppearanceView()
    {
        _characterModelManager?.ClearVisualRotations();
        uint localUid = _worldState.LocalPlayer?.UID ?? 0;
        // ToArray copies the set because ModernAppearanceRemove changes it during the loop. The
        // local player is kept.
        foreach (uint uid in _modernVisibleActors.Where(id => id != localUid).ToArray())
            ModernAppearanceRemove(uid);
    }

    private void ResetModernAppearanceSession()
    {
        // -1 means no local LOD has been chosen yet; TryDrawModernPlayer uses 2 until then.
        _modernLocalLod = -1;
        if (_worldState.LocalPlayer is { } local) local.ApprovedLocomotionTuning = PlayerLocomotionTuning.Default;
        foreach (Player player in _worldState.Players)
            player.ApprovedLocomotionTuning = PlayerLocomotionTuning.Default;
        _modernAppearances.Reset();
        _modernVisibleActors.Clear();
        _modernPlayers?.ClearActors();
        // Clearing these flags lets TryNegotiateModernAppearance send capabilities again in the
        // next session.
        _modernAppearanceRequested = false;
        _modernAppearanceNegotiated = false;
        _modernUpdateChecked = false;
        _modernProtocolFailure = null;
        _modernAdmission.ResetSession();
    }

    /// <summary>
    /// Runs every frame. The second null check is needed because negotiation can dispose the
    /// renderer when gameplay validation fails.
    /// </summary>
    private void UpdateModernAppearance(float seconds)
    {
        if (_modernPlayers == null) return;
        TryNegotiateModernAppearance();
        if (_modernPlayers == null) return;
        // A cloth setting of 0 turns modern motion off.
        _modernPlayers.MotionMode = PerformanceSettings.CompanionCloth == 0
            ? ModernMotionMode.Disabled : ModernMotionMode.Ready;
        _modernPlayers.BeginFrame(seconds);
        var local = _worldState.LocalPlayer;
        // The local player counts as returnable only as an untransformed non-monster, non-civilian
        // whose body is in the registry.
        bool returnableHuman = local is { IsMonster: false, IsCivilian: false, TransformationID: 0 } &&
            _modernPlayers.Registry.Bodies.Any(body => body.LegacyBody == local.Body);
        // The bootstrap failure takes precedence over the protocol failure. The last argument
        // reports whether the stored snapshot still matches the local player's identity.
        _modernAdmission.Observe(
            seconds,
            _modernPlayers.BootstrapReady,
            _modernPlayers.BootstrapFailure ?? _modernProtocolFailure,
            local != null,
            returnableHuman,
            _modernAppearanceNegotiated,
            local != null &&
            ModernPlayerAppearanceRenderer.MatchesPlayerIdentity(
                local, _modernAppearances.Get(local.UID)));
    }

    private void UpdateModernPlayerLod()
    {
        if (_mapRenderer == null) return;
        // Selects the local LOD from the player's projected screen height. The previous LOD is
        // passed in so the policy can take it into account.
        float screenHeight = NpcHitHeight * _playerModelZoom * _mapRenderer.EffectiveZoom;
        _modernLocalLod = ModernPlayerLodPolicy.SelectLocal(
            screenHeight, _mapRenderer.Zoom, _mapRenderer.GetMaxZoom(), _modernLocalLod);
    }

    private bool TryDrawModernPlayer(Player player, Vector3 position, float yaw)
    {
        // Returns false so the caller can draw the player another way. Once the modern renderer
        // handles the player, it returns true whichever draw path runs.
        if (_modernPlayers == null || _characterModelManager == null || _mapRenderer == null) return false;
        if (!_modernPlayers.HandlesPlayer(player)) return false;
        // The distance is in units of 100 world units.
        float distance = Vector3.Distance(position, _cachedCameraTarget) / 100f;
        uint localUid = _worldState.LocalPlayer?.UID ?? 0;
        // Actor LOD is derived from the local LOD, falling back to 2 while it is unset, and
        // depends on whether the actor is the local player.
        int actorLod = ModernPlayerLodPolicy.ForActor(
            _modernLocalLod >= 0 ? _modernLocalLod : 2,
            player.UID == localUid);
        // The model light follows the shadow sun so lighting and shadows stay consistent.
        _characterModelManager.Renderer.LiveModelLightDirection =
            _characterModelManager.ShadowSystem.SunDirection;
        float sceneYaw = ModernPlayerAppearanceRenderer.FromLegacyCharacterYaw(yaw);
        var civilian = _modernCivilians.Get(_modernPlayers.Registry, player);
        if (civilian != null)
        {
            // Civilians are always drawn at a fixed LOD of 3, whatever the computed actor LOD.
            _modernPlayers.TryDraw(player, civilian, _characterModelManager.Renderer,
                position, sceneYaw, _playerModelZoom, distance,
                3, localUid,
                _characterModelManager.ShadowSystem);
        }
        else
        {
            var appearance = _modernAppearances.Get(player.UID);
            if (appearance == null)
            {
                // Players without a snapshot yet are drawn in their waiting state.
                _modernPlayers.TryDrawAwaitingAppearance(player, _characterModelManager.Renderer,
                    position, sceneYaw, _playerModelZoom, distance, actorLod, localUid,
                    _characterModelManager.ShadowSystem);
            }
            else
            {
                _modernPlayers.TryDraw(player, appearance, _characterModelManager.Renderer,
                    position, sceneYaw, _playerModelZoom, distance,
                    actorLod, localUid, _characterModelManager.ShadowSystem);
            }
        }
        if (player.UID == localUid)
            _modernPlayers.ThrowIfInitialLoadFailed(localUid);
        return true;
    }
}
