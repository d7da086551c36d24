using System;
using System.Linq;
using System.Runtime.InteropServices;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;
using RenraDex.Game.Maps;
using ModernAssets = RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Main gameplay scene - renders the world, entities, and handles movement.
/// </summary>
public partial class WorldScene : Scene
{
    #region 3D S3D Entity Drawing

        /// <summary>
        /// Draws a single entity in 3D when S3D is active.
        /// Loads player model on-demand if not already loaded.
        /// </summary>
    private void DrawSingleEntity3D(Player player)
    {
        // Without both the model manager and the map renderer there is no projection or model to
        // draw, so the entity is skipped for this frame.
        if (_characterModelManager == null || _mapRenderer == null) return;

        var isLocal = player.UID == _worldState.LocalPlayer?.UID;
        
        var worldPos2D = _mapRenderer.EntityToWorld(player.VisualX, player.VisualY);
        // JumpHeightOffset is in tiles and is converted at 32 pixels per unit, so an offset of 1.5
        // lifts the model by 48 world units.
        var jumpHeightPixels = player.JumpHeightOffset * 32f;
        // X and Y are negated and Y is scaled by DepthScale so that the 3D position lands on the
        // same screen spot as the 2D projection. This must stay identical to the batch path in
        // DrawEntities3D.
        var worldPos3D = new Vector3(-worldPos2D.X, jumpHeightPixels + MeasuredActorHeight(worldPos2D), -worldPos2D.Y * SkinnedModelRenderer.DepthScale);

        // MCM depth diagnostic — log once for local player.
        if (isLocal && !_loggedMcmDiagnostics)
        {
            // The flag is set before logging, so the diagnostic is written once per scene lifetime
            // even if a later line throws.
            _loggedMcmDiagnostics = true;
            LogFile.Write($"[MCM-DIAG] CameraTarget=({_cachedCameraTarget.X:F1},{_cachedCameraTarget.Y:F1},{_cachedCameraTarget.Z:F1})");
            LogFile.Write($"[MCM-DIAG] CameraPos=({_cachedCameraPosition.X:F1},{_cachedCameraPosition.Y:F1},{_cachedCameraPosition.Z:F1})");
            LogFile.Write($"[MCM-DIAG] EntityWorldPos=({worldPos3D.X:F1},{worldPos3D.Y:F1},{worldPos3D.Z:F1})");
            LogFile.Write($"[MCM-DIAG] PlayerVisual=({player.VisualX:F1},{player.VisualY:F1}) MapEntityToWorld=({worldPos2D.X:F1},{worldPos2D.Y:F1})");
            LogFile.Write($"[MCM-DIAG] ModelScale={_playerModelZoom:F2}");
        }

        // This is taken before any branch so that transformed, pet and normal paths all share the
        // same smoothed facing for this frame.
        var cRotation = _characterModelManager.GetVisualRotation(player, _lastDeltaTime);

        // Transformation IDs 98 and 99 count as untransformed here and fall through to the
        // branches below.
        if (player.TransformationID > 0 && player.TransformationID != 98
            && player.TransformationID != 99)
        {
            // Civilians whose transformation ID is below 1000 use the monster-pet model set.
            // Everything else that is transformed is drawn from the NPC model set.
            if (player.IsCivilian && player.TransformationID < 1000)
            {
                _characterModelManager.DrawMonsterPet(player.TransformationID, worldPos3D, cRotation, _playerModelZoom);
            }
            else
            {
                _characterModelManager.DrawNpc(player.TransformationID, worldPos3D, cRotation, _playerModelZoom);
            }
        }
        else if (IsQualarex3DPreview(player))
        {
            // DrawNpc is only called when local 3D Qualarex is enabled; the short-circuit skips the
            // load entirely otherwise.
            var qualarexLoaded = _characterModelManager.IsLocalQualarex3DEnabled &&
                            _characterModelManager.DrawNpc(50010, worldPos3D, _qualarexYawRadians, _playerModelZoom,
                                shouldWarmBones: true, loadRelatedParts: false);
            // This counts as a 3D draw only if the model both drew and reports ready. The flag is
            // rewritten on every Qualarex draw, so it reflects the latest frame only.
            _qualarexLastDrawWas3D = qualarexLoaded && _characterModelManager.IsLocalQualarex3DReady;
            if (_qualarexLastDrawWas3D)
                _qualarex3DDrawCount++;
        }
        else if (IsMaleCompanionCandidate(player))
        {
            // The placeholder is drawn only when the real male companion could not be drawn this
            // frame.
            if (!TryDrawMaleCompanion(player))
                TryDrawMaleCompanionPlaceholder(player);
        }
        else if (IsLiveQualarexCandidate(player))
        {
            TryDrawLiveQualarexDefault(player);
        }
        else if (player.IsCivilian && player.TransformationID == 0 && player.Body < 1000 && player.Mesh > 0)
        {
            // Civilian pet meshes face the opposite way from player models, so their facing is
            // turned by π.
            var petRotation = cRotation + MathF.PI;  // 180° flip
            var localUID = _worldState.LocalPlayer?.UID ?? 0u;
            // Active companion (owned by another player): ghost when not hovering
            var isActiveCompanion = player.IsCompanion
                && player.CivilianMasterUID != 0
                && player.CivilianMasterUID != localUID;
            var isPetHovered = _hoveredCivilian != null
                && _hoveredCivilian.UID == player.UID;
            // Companions owned by another player are drawn at 25% opacity unless hovered. The
            // local player's own companions and unowned ones stay opaque.
            var petAlpha = isActiveCompanion && !isPetHovered ? 0.25f : 1f;
            _characterModelManager.DrawNpc((int)player.Mesh, worldPos3D, petRotation, _playerModelZoom, loadRelatedParts: false, alpha: petAlpha);
        }
        else if (TryDrawModernPlayer(player, worldPos3D, cRotation))
        {
            // The bow origin is recorded only after a successful modern draw, so trail effects
            // follow the pose that was actually rendered.
            RecordRenderedBowOrigin(player, modern: true);
            if (CharacterModelManager.ShowLodDebug)
            {
                var diag = _modernPlayers?.GetDiagnostics(player.UID);
                if (diag != null && diag.Ready)
                {
                    var lod = diag.Lod;
                    // Only LOD levels 0 to 3 are stored for the debug overlay; any other value is
                    // ignored.
                    if (lod >= 0 && lod <= 3)
                        _drawnModernPlayerLods[player.UID] = diag.Lod;
                }
            }
        }
        else if (!player.IsMonster && !player.IsCivilian)
        {
            // Normal player presentation is modern-only. Component models are reserved
            // for their explicit content roles and never use male.cps as a fallback. With no modern
            // registry ever installed, admission was never required: the player stays a blank placeholder.
            if (_modernRegistryExpected) throw new ModernAssets.ModernPlayerPresentationException(
                "Modern character content is unavailable. Retry loading the character content.");
        }
        else
        {
            // The outline applies only to a living, non-civilian monster under the cursor. A
            // hovered monster is drawn with the outline and does not record a bow origin.
            var isHoveredMonster = player.UID == _hoveredMonsterUid && player.IsMonster && !player.IsDead && !player.IsCivilian;
            if (isHoveredMonster)
            {
                _characterModelManager.DrawCharacterWithOutline(player, worldPos3D, cRotation, MonsterHoverColor, 1.05f, _playerModelZoom, player.IsSeeThrough);
            }
            else if (_characterModelManager.DrawCharacter(player, worldPos3D, cRotation, _playerModelZoom, player.IsSeeThrough))
            {
                RecordRenderedBowOrigin(player, modern: false);
            }

            // Screen bounds are cached whether or not the draw succeeded, so hover testing for
            // monsters still has bounds.
            CacheMonsterScreenBounds(player, worldPos3D, cRotation);
        }
    }

    /// <summary>
    /// Asks the renderer that actually drew the current frame for the actor's authored bow origin.
    /// No capsule/body-relative TrailEmitter averaging remains as a render fallback.
    /// </summary>
    private void RecordRenderedBowOrigin(Player player, bool modern)
    {
        // Only right-hand weapons whose ID divided by 1000 is 500 take part. For example, 500123 /
        // 1000 = 500 passes, while 410123 does not.
        if (_effectManager == null || player.RightWeapon / 1000 != 500) return;

        var found = false;
        var worldOrigin = Vector3.Zero;
        if (modern)
        {
            // `== true` turns a null renderer into "not found" instead of a null bool.
            found = _modernPlayers?.TryGetRenderedBowOrigin(player, out worldOrigin) == true;
        }
        else if (_characterModelManager != null)
        {
            var character = _characterModelManager.GetCharacterForTrail(player.UID);
            found = character?.TryGetRenderedBowOrigin(player.RightWeapon, out worldOrigin) == true;
        }

        // Nothing is recorded when no renderer reports an origin, so effects keep whatever origin
        // they had before.
        if (found)
            _effectManager.RecordRenderedBowOrigin(player, worldOrigin);
    }

    /// <summary>
    /// Draws an NPC (monster) in 3D when S3D is active.
    /// Uses the same rendering as players — model, coordinates, rotation.
    /// </summary>
    private void DrawSingleNpc3D(Npc npc)
    {
        if (_characterModelManager == null || _mapRenderer == null) return;

        // Modern companion meshes use the dedicated companion path
        if (Rendering.Companion3DPolicy.IsModernCompanionMesh(npc.Mesh))
        {
            // Modern companion meshes return here and never reach the simulated or legacy NPC
            // paths.
            DrawCompanionNpc(npc);
            return;
        }

        // Simulated rendering — check before PreferLegacyModels,
        // because simulation is a completely different, faster rendering path.
        if (!UI.PerformanceSettings.PreferLegacyModels)
        {
            if (_simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(npc.Mesh))
            {
                var rotDirIndex = (int)npc.Direction;
                // Entity-aware screen position: matches DrawStaticPlayerEntities horizontal position
                // without sky-view vertical offset (simulation projects ground XY via AgentTransform)
                var entityWorldPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY));

                // BeginDraw is called before every simulated draw in this path.
                _simulatedNpcSystem.BeginDraw();
                _simulatedNpcSystem.DrawNpc(
                    npc.Mesh,
                    rotDirIndex,
                    npc.UID,
                    entityWorldPos,
                    _mapRenderer.EffectiveZoom);
                return;
            }

            // Modern NPC models are drawn without the failed-model check below.
            if (_characterModelManager.IsNpcModelModern(npc.Mesh))
            {
                DrawNpc3DModel(npc);
                return;
            }
        }
        // Don't retry NPC models that failed to load natively
        if (_characterModelManager.IsNpcModelFailed(npc.Mesh))
            return;

        // A mesh reaches this line only if it has not been marked as failed.
        DrawNpc3DModel(npc);
    }

    /// <summary>
    /// Draw NPC in 3D mode using the same path as Qualarex/Player.
    /// </summary>
    private void DrawNpc3DModel(Npc npc)
    {
        // VisualX/VisualY: smooth interpolated grid position (same as mouse hit testing).
        var worldPos2D = _mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY);
        var rotDirIndex = (int)npc.Direction;
        var npcRotation = GetNpcRotation(npc.X, npc.Y, npc.UID, rotDirIndex);

        var worldPos3D = new Vector3(-worldPos2D.X, MeasuredActorHeight(worldPos2D), -worldPos2D.Y * SkinnedModelRenderer.DepthScale);

        // Diagnostic: Log LOD level if debug mode is on
        if (CharacterModelManager.ShowLodDebug && _characterModelManager != null)
        {
            var lodLevel = _characterModelManager.GetLodLevel(worldPos3D);
            var dx = worldPos3D.X - _characterModelManager.LodReferencePosition.X;
            var dz = worldPos3D.Z - _characterModelManager.LodReferencePosition.Z;
            var dist = MathF.Sqrt(dx * dx + dz * dz);
            var screenPos = _characterModelManager.WorldToScreen(-worldPos2D.X, -worldPos2D.Y, 160f);
            _characterModelManager.LodDebugData.Add((screenPos, lodLevel, dist, 0));

            // Animation debug: show animation state for this NPC
            var npcModel = _characterModelManager.GetNpcModelData(npc.Mesh);
            if (npcModel != null)
            {
                var curAnim = npcModel.AnimController?.CurrentState ?? "(none)";
                var curSource = npcModel.AnimController?.CurrentSource ?? "static";
                var animScreenPos = _characterModelManager.WorldToScreen(-worldPos2D.X, -worldPos2D.Y, 190f);
                _characterModelManager.AnimDebugData.Add((animScreenPos, curAnim, curSource, (int)npc.Mesh));
            }
        }

        // NPC scale is a percentage. A Scale of 100 draws at the plain
        // player zoom.
        var rotZoom = _playerModelZoom * (npc.Scale / 100f);
        _characterModelManager.DrawNpc(npc.Mesh, worldPos3D, npcRotation, rotZoom);
    }

    /// <summary>
    /// Draws SobNpc (scenery/signs) in 3D when S3D is active.
    /// Same logic as DrawSingleNpc3D but with SobNpc entity type.
    /// </summary>
    private void DrawSingleSobNpc3D(SobNpc sobNpc)
    {
        if (_characterModelManager == null || _mapRenderer == null) return;
        // Skip vendor NPCs
        if (sobNpc.IsVendor) return;

        // Simulated rendering
        if (!UI.PerformanceSettings.PreferLegacyModels)
        {
            if (_simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(sobNpc.Mesh))
            {
                var rotDirIndex = (int)sobNpc.Direction;
                var entityWorldPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(sobNpc.VisualX, sobNpc.VisualY));

                _simulatedNpcSystem.BeginDraw();
                _simulatedNpcSystem.DrawNpc(
                    sobNpc.Mesh,
                    rotDirIndex,
                    sobNpc.UID,
                    entityWorldPos,
                    _mapRenderer.EffectiveZoom);
                return;
            }
            if (_characterModelManager.IsNpcModelModern(sobNpc.Mesh))
            {
                DrawSobNpc3DModel(sobNpc);
                return;
            }
        }
        // Meshes that already failed to load are skipped, so no load is retried every frame.
        if (_characterModelManager.IsNpcModelFailed(sobNpc.Mesh))
            return;

        DrawSobNpc3DModel(sobNpc);
    }

    /// <summary>
    /// Draw SobNpc in 3D mode using the same path as monsters.
    /// </summary>
    private void DrawSobNpc3DModel(SobNpc sobNpc)
    {
        var worldPos2D = _mapRenderer.EntityToWorld(sobNpc.VisualX, sobNpc.VisualY);
        var rotDirIndex = (int)sobNpc.Direction;
        var npcRotation = GetNpcRotation(sobNpc.X, sobNpc.Y, sobNpc.UID, rotDirIndex);

        var worldPos3D = new Vector3(-worldPos2D.X, MeasuredActorHeight(worldPos2D), -worldPos2D.Y * SkinnedModelRenderer.DepthScale);
        var rotZoom = _playerModelZoom * (sobNpc.Scale / 100f);
        _characterModelManager.DrawNpc(sobNpc.Mesh, worldPos3D, npcRotation, rotZoom);
    }

    /// <summary>
    /// Determines if an NPC should be drawn as a 2D billboard instead of a 3D model.
    /// </summary>
    private bool ShouldUseBillboard(Npc npc)
    {
        if (_characterModelManager == null || _mapRenderer == null)
            return false;
        // Modern companions are always drawn in 3D and are never billboarded.
        if (Rendering.Companion3DPolicy.IsModernCompanionMesh(npc.Mesh))
            return false;

        // Simulated NPCs use sprite blits, not NPC_Sprite billboards.
        if (_simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(npc.Mesh))
            return false;

        // Must have a 2D sprite model to use billboard
        if (!_characterModelManager.HasNpcBillboard(npc.Mesh, (int)npc.Direction))
            return false;

        // With no local player, distance is measured from grid origin (0, 0).
        var px = _worldState.LocalPlayer?.VisualX ?? 0;
        var py = _worldState.LocalPlayer?.VisualY ?? 0;
        float dx = npc.VisualX - px;
        float dy = npc.VisualY - py;
        // The distance is kept squared, so the hover-zone bound of 400 corresponds to 20 cells.
        float gridDistSq = dx * dx + dy * dy;

        // Skip within 10 tiles: always use 3D model (crisp, lighting, shadows)
        if (gridDistSq <= 100f)
            return false;

        // Hover zone (10-20 tiles): use 3D model if mouse is near
        if (gridDistSq <= 400f)
        {
            const float cellSize = 60f;
            var zoom = _mapRenderer.EffectiveZoom;
            // The hover box is 60 × zoom pixels either side of the anchor. At zoom 1 it spans 120
            // pixels wide.
            var hoverHalfW = cellSize * zoom;
            var hoverHeight = 100f * zoom;

            var npcPos2D = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY));
            var mx = (float)_cachedBillboardMouseState.X;
            var my = (float)_cachedBillboardMouseState.Y;
            // The box extends upward from the anchor only, because the anchor sits at the model's
            // feet.
            if (mx >= npcPos2D.X - hoverHalfW && mx <= npcPos2D.X + hoverHalfW &&
                my >= npcPos2D.Y - hoverHeight && my <= npcPos2D.Y)
                return false;
        }

        // Anything past the hover zone, or in the zone but not near the mouse, is billboarded.
        return true;
    }

    /// <summary>
    /// Draws an NPC as a flat 2D billboard sprite.
    /// </summary>
    private void DrawNpcBillboard(Npc npc)
    {
        if (_characterModelManager == null || _mapRenderer == null || _billboardSpriteBatch == null)
            return;

        var billboard = _characterModelManager.GetNpcBillboardData(npc.Mesh, (int)npc.Direction);
        if (!billboard.HasValue)
            return;

        var (texture, _, _, originX, originY) = billboard.Value;
        var screenPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY));
        // A Scale of zero or below falls back to a factor of 1, which avoids a zero-size or
        // mirrored sprite.
        var scaleFactor = npc.Scale > 0 ? npc.Scale / 100f : 1f;
        var scale = _mapRenderer.EffectiveZoom * scaleFactor;
        _billboardSpriteBatch.Draw(
            texture,
            screenPos,
            null,
            Color.White,
            0f,
            new Vector2(originX, originY),
            scale,
            SpriteEffects.None,
            0f);
    }

    /// <summary>
    /// Draws a companion monster as a flat 2D billboard.
    /// </summary>
    private void DrawCompanionBillboard(Player companion)
    {
        if (_companionSystem == null || _mapRenderer == null || _billboardSpriteBatch == null)
            return;

        // Companion uses its own Direction from the player's movement
        var dirIndex = companion == _qualarexLocalPreviewPlayer ? (int)companion.Direction
            : _companionDirOverride >= 0 ? _companionDirOverride
            : (int)companion.Direction;

        // Update billboard direction to match player facing
        _companionSystem.SetDirection(companion.UID, dirIndex);

        // Sync JumpTo3D from player state (when parent player jumps)
        _companionSystem.SyncJumpFromPlayer(companion.UID, companion.IsJumping, companion.JumpProgress, companion.JumpHeightOffset);

        // Feed the current position to the companion system.
        _companionSystem.OnPosition(companion.UID, companion.X, companion.Y, companion.VisualX, companion.VisualY);

        var screenPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(companion.VisualX, companion.VisualY));
        // The Qualarex preview always uses model 50010. Otherwise a positive model override replaces
        // the companion's own mesh.
        var modelIdForCompanion = companion == _qualarexLocalPreviewPlayer ? 50010
            : _companionModelOverride > 0 ? _companionModelOverride : (int)companion.Mesh;

        if (_companionSystem.DrawCompanion(
                _billboardSpriteBatch, modelIdForCompanion,
                companion.UID, screenPos, _mapRenderer.EffectiveZoom)
            && IsMaleCompanionCandidate(companion))
        {
            // This records that a male companion was drawn as a billboard, for male companions
            // only.
            _maleFallbackDrawn.Add(companion.UID);
        }
    }

    /// <summary>
    /// Debug: draws a yellow arrow + 2 head lines showing companion facing direction.
    /// Only drawn while a direction override (0-7) is active.
    /// </summary>
    private void DrawCompanionDebugArrow(Player companion)
    {
        if (_mapRenderer == null || _billboardSpriteBatch == null)
            return;
        // Only override values 0 to 7 map to a direction, so any other value draws nothing.
        if (_companionDirOverride < 0 || _companionDirOverride > 7)
            return;

        var pixel = Game.Pixel;
        var vec = RenraDex.Core.Models.Entities.DirectionHelper.GetScreenVector((ConquerAngle)(byte)_companionDirOverride);
        Vector2 heading = new(vec.X, vec.Y);
        if (heading == Vector2.Zero)
            return;

        var zoom = _mapRenderer.EffectiveZoom;
        var worldPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(companion.VisualX, companion.VisualY));
        // The arrow starts half of a 119-pixel footprint above the anchor. At zoom 1 that is 59.5
        // pixels up.
        float footprintHalfH = 119f * zoom * 0.5f;
        var shadowCenter = new Vector2(worldPos.X, worldPos.Y - footprintHalfH);

        // 1) Yellow arrow body along the heading
        float arrowLen = 50f * zoom;
        // Thickness never drops below 3 pixels, so the arrow stays visible when zoomed out.
        float arrowThick = MathF.Max(3f * zoom, 3f);
        float angle = MathF.Atan2(heading.Y, heading.X);
        _billboardSpriteBatch.Draw(
            pixel,
            shadowCenter,
            null,
            Color.Yellow,
            angle,
            new Vector2(0f, 0.5f),
            new Vector2(arrowLen, arrowThick),
            SpriteEffects.None,
            0f);

        // 2) Two head lines drawn from the arrow tip.
        const float minHeadLength = 12f;
        var headTip = shadowCenter + heading * arrowLen;
        // Head length never falls below 12 pixels, whatever the zoom.
        var headLength = MathF.Max(minHeadLength * zoom, minHeadLength);
        float headThick = arrowThick;

        // Left head line (+135 deg)
        DrawDebugArrowHeadLine(pixel, headTip, angle + MathF.PI * 3f / 4f, headLength, headThick);
        // Right head line (-135 deg)
        DrawDebugArrowHeadLine(pixel, headTip, angle - MathF.PI * 3f / 4f, headLength, headThick);
    }

    private void DrawDebugArrowHeadLine(Texture2D pixel, Vector2 tip, float angle, float length, float thickness)
    {
        if (_billboardSpriteBatch == null)
            return;
        _billboardSpriteBatch.Draw(
            pixel,
            tip,
            null,
            Color.Yellow,
            angle,
            new Vector2(0f, 0.5f),
            new Vector2(length, thickness),
            SpriteEffects.None,
            0f);
    }

    #endregion

    #region 3D S3D Entity Drawing (Batch)

    /// <summary>
    /// Draws all entities (local player, others, NPCs) in 3D when S3D is active.
    /// Sorts players back-to-front (painter's algorithm) before rendering.
    /// </summary>
    private void DrawEntities3D()
    {
        if (_characterModelManager == null || _mapRenderer == null) return;

        // Build sorted player list (reused buffer - no allocations)
        _entityRenderList.Clear();
        // The local player is left out while Qualarex is offline.
        if (_worldState.LocalPlayer != null && !_qualarexOffline)
            _entityRenderList.Add(_worldState.LocalPlayer);
        foreach (var p in EnumeratePlayersForRendering())
            _entityRenderList.Add(p);
        // Sorting by the comparer orders the list back to front before any draw, and the draw
        // order depends on it.
        _entityRenderList.Sort(_playerYComparer);

        // Diagnostics run on every 60th frame, including frame 0.
        if (_frameCount % 60 == 0)
        {
            DebugConsole.Instance.Log($"[3D] DrawEntities3D: {_entityRenderList.Count} players (local + {_worldState.Players.Count()} others)");
            if (_worldState.LocalPlayer != null)
            {
                var player = _worldState.LocalPlayer;
                var worldPos = _mapRenderer.EntityToWorld((int)player.VisualX, (int)player.VisualY);
                DebugConsole.Instance.Log($"[3D] LocalPlayer X/Y=({player.X},{player.Y}) Visual=({player.VisualX:F1},{player.VisualY:F1}) -> world({worldPos.X:F1},{worldPos.Y:F1})");

                // Alignment diagnostic: compare 3D-projected position with 2D screen position
                var entityWorld = _mapRenderer.EntityToWorld((int)player.VisualX, (int)player.VisualY);
                var expectedScreen = _mapRenderer.WorldToScreen(entityWorld);
                var actualScreen = _characterModelManager.WorldToScreen(-entityWorld.X, -entityWorld.Y, 0f);
                var alignDelta = actualScreen - expectedScreen;
                LogFile.Write($"[AlignCheck] grid=({player.VisualX:F1},{player.VisualY:F1}) expected2D=({expectedScreen.X:F1},{expectedScreen.Y:F1}) actual3D=({actualScreen.X:F1},{actualScreen.Y:F1}) delta=({alignDelta.X:F1},{alignDelta.Y:F1})");
                DebugConsole.Instance.Log($"[AlignCheck] delta=({alignDelta.X:F1},{alignDelta.Y:F1})");
            }

            if (_worldState.Players.Any())
            {
                float minVX = float.MaxValue, maxVX = float.MinValue;
                float minVY = float.MaxValue, maxVY = float.MinValue;
                int sanePlayers = 0, crazyPlayers = 0;
                var localPlayer = _worldState.LocalPlayer;
                var sampleCount = 0;
                foreach (var p in _worldState.Players)
                {
                    if (p.VisualX < minVX) minVX = p.VisualX;
                    if (p.VisualX > maxVX) maxVX = p.VisualX;
                    if (p.VisualY < minVY) minVY = p.VisualY;
                    if (p.VisualY > maxVY) maxVY = p.VisualY;

                    // A player counts as sane only when within 100 cells of the local player on
                    // both axes. With no local player, everyone counts as crazy.
                    if (localPlayer != null && Math.Abs(p.X - localPlayer.X) < 100 && Math.Abs(p.Y - localPlayer.Y) < 100)
                        sanePlayers++;
                    else
                        crazyPlayers++;
                    if (sampleCount < 3)
                    {
                        DebugConsole.Instance.Log($"[3D] Player[{sampleCount}] UID={p.UID} X/Y=({p.X},{p.Y}) Visual=({p.VisualX:F0},{p.VisualY:F0})");
                        sampleCount++;
                    }
                }
                DebugConsole.Instance.Log($"[3D] Others: X=[{minVX:F0},{maxVX:F0}] Y=[{minVY:F0},{maxVY:F0}] sane={sanePlayers} crazy={crazyPlayers}");
            }
        }

        // Use cached camera matrices (computed once per frame for consistency)
        if (!_cameraMatricesCachedThisFrame)
            CacheFrameCameraMatrices();
        // The camera must be applied before any DrawCharacter or DrawNpc call below.
        ApplyCachedCamera();

        // Draw each entity with proper coordinate mapping (matching 2D projection)
        // VisualX/VisualY: smooth interpolated grid position (same as mouse hit testing)
        foreach (var player in _entityRenderList)
        {
            var worldPos2D = _mapRenderer.EntityToWorld(player.VisualX, player.VisualY);
            var jumpHeightPixels = player.JumpHeightOffset * 32f;
            var worldPos3D = new Vector3(-worldPos2D.X, jumpHeightPixels + MeasuredActorHeight(worldPos2D), -worldPos2D.Y * SkinnedModelRenderer.DepthScale);

            var cRotation = _characterModelManager.GetVisualRotation(player, _lastDeltaTime);

            _characterModelManager.DrawCharacter(player, worldPos3D, cRotation, _playerModelZoom, player.IsSeeThrough);
        }

        // Draw all synced NPCs at their correct positions, with shadows
        // batched across every NPC below.
        _characterModelManager.BeginNpcShadowBatch();
        foreach (var npc in _worldState.Npcs)
        {
            // VisualX/VisualY: smooth interpolated grid position (same as mouse hit testing).
            var worldPos2D = _mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY);
            var worldPos3D = new Vector3(-worldPos2D.X, MeasuredActorHeight(worldPos2D), -worldPos2D.Y * SkinnedModelRenderer.DepthScale);
            var rotDirIndex = (int)npc.Direction;
            var npcRotation = GetNpcRotation(npc.X, npc.Y, npc.UID, rotDirIndex);

            var rotZoom = _playerModelZoom * (npc.Scale / 100f);
            _characterModelManager.DrawNpc(npc.Mesh, worldPos3D, npcRotation, rotZoom);
        }

        foreach (var sobNpc in _worldState.SobNpcs)
        {
            // VisualX/VisualY: smooth interpolated grid position (same as mouse hit testing).
            var worldPos2D = _mapRenderer.EntityToWorld(sobNpc.VisualX, sobNpc.VisualY);
            var worldPos3D = new Vector3(-worldPos2D.X, MeasuredActorHeight(worldPos2D), -worldPos2D.Y * SkinnedModelRenderer.DepthScale);
            var rotDirIndex = (int)sobNpc.Direction;
            var npcRotation = GetNpcRotation(sobNpc.X, sobNpc.Y, sobNpc.UID, rotDirIndex);

            var rotZoom = _playerModelZoom * (sobNpc.Scale / 100f);
            _characterModelManager.DrawNpc(sobNpc.Mesh, worldPos3D, npcRotation, rotZoom);
        }
        _characterModelManager.EndNpcShadowBatch();
    }

    /// <summary>
    /// Final 3D facing for an entity, derived from its direction index.
    /// </summary>
    private float GetNpcRotation(ushort npcX, ushort npcY, uint npcUID, int defaultDirection)
    {
        // Facing comes from the direction index alone.
        return CharacterModelManager.CardinalDirectionToRotation(defaultDirection);
    }

    #endregion

    #region Entity Name Rendering


    /// <summary>
    /// Calculate name opacity based on distance from local player.
    /// Full below 15 cells, fading from 15, and ghosted at ≥30.
    /// </summary>
    private float GetNameOpacityForDistance(float entityX, float entityY)
    {
        var local = _worldState.LocalPlayer;
        if (local == null) return 1f;
        float dx = entityX - local.VisualX;
        float dy = entityY - local.VisualY;
        float dist = MathF.Sqrt(dx * dx + dy * dy);

        // Opacity drops from 1 to 0.9 right at 15 cells rather than fading continuously.
        if (dist < 15f) return 1f;
        if (dist >= 30f) return 0.2f;  // ghost beyond range

        // 0.9 at 15-cell, 0.2 at 30-cell, linear.
        float t = (dist - 15f) / 15f;
        return 0.9f - t * 0.7f;
    }

    /// <summary>
    /// Get name color for player based on status flags.
    /// This method provides the base color only.
    /// </summary>
    private static Color GetPlayerNameColor(Player player)
    {
        Color nameColor;
        if (player.IsBlackName)
            nameColor = new Color(20, 20, 20);
        else if (player.IsRedName)
            nameColor = Color.Red;
        else
            nameColor = Color.White;

        // Blue halo pulsing effect (status flag 1 = HaloPrefix)
        if (player.HasStatus(StatusFlags.HaloPrefix))
        {
            // The sine period is 350 ms, and the pulse is remapped to the range 0 to 1, so the
            // name swings fully between its base colour and blue.
            float pulse = (float)(Math.Sin(Environment.TickCount64 * Math.PI / 175.0) * 0.5 + 0.5);
            Color blueTint = new Color(60, 140, 255);
            return Color.Lerp(nameColor, blueTint, pulse);
        }
        return nameColor;
    }

    private static Color GetPlayerNameShadowColor(Player player)
    {
        // Black names get a white shadow so that they stay readable.
        return player.IsBlackName ? Color.White : Color.Black;
    }


    /// <summary>
    /// Apply opacity to a color and return the result.
    /// </summary>
    private Color ApplyOpacity(Color color, float opacity)
    {
        // MonoGame's Color multiply scales RGB and alpha together, which matches
        // premultiplied-alpha blending. For example, an opacity of 0.5 halves every channel.
        return color * opacity;
    }

    #endregion
}
