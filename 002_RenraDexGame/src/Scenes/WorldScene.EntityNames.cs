/*
 * Draws the world-pass overlay for one frame inside one sprite batch: name labels, a hovered
 * monster's level and HP bar, hover portraits, speaking icons, chat bubbles, LOD debug tags and,
 * last, floor loot labels. Three lists are walked in order: players, then NPCs, then static spawn
 * NPCs. Each entity's visual position goes through EntityToWorld, then WorldToScreen with negated
 * X/Y at a label height, and the text is bottom-centred on that point. Hover is tested against a
 * padded name rectangle and a body rectangle in the same render-scaled space. Text sizes come from
 * two string-keyed caches that are flushed whenever the render scale changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.C3;
using RenraDex.Game;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Every draw happens between the Begin and End below. The early return sits before Begin, so
    /// an absent manager or map renderer never leaves a batch open.
    /// </summary>
    private void DrawEntityNames(SpriteBatch spriteBatch, GameTime gameTime)
    {
        if (_characterModelManager == null || _mapRenderer == null) return;

        // Every size in this method scales with this factor, including font points, bar
        // dimensions, gaps and padding. At 1.5 the name font is 27 pt and the small font 21 pt.
        float renderScale = PerformanceSettings.RenderScaleFloat;
        DynamicSpriteFont scaledNameFont = Game.CinzelFontSystem.GetFont(18f * renderScale);
        DynamicSpriteFont scaledSmallFont = Game.CinzelFontSystem.GetFont(14f * renderScale);

        // Clear name caches when the render scale changes so stale measurements aren't reused
        if (System.Math.Abs(renderScale - _lastNameCacheRenderScale) > 0.001f)
        {
            // Both caches are keyed by text only, with no font size in the key, so both must be
            // flushed together. The 0.001 tolerance keeps float noise in the scale from flushing
            // them every frame.
            _nameMeasureCache.Clear();
            _smallNameMeasureCache.Clear();
            // Recording the new scale means later frames at the same scale keep their
            // measurements.
            _lastNameCacheRenderScale = renderScale;
        }

        // Deferred sorting draws in call order, so each one-pixel shadow drawn first ends up
        // underneath its text. LinearClamp smooths glyphs drawn at non-integer scales.
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);

        MouseState mouseState = Mouse.GetState();
        // The mouse position is multiplied by the render scale so it shares a space with the
        // projected anchors and hit rectangles. For example, a mouse at (400, 300) at scale 2 is
        // tested as (800, 600).
        int mouseX = (int)(mouseState.X * renderScale);
        int mouseY = (int)(mouseState.Y * renderScale);

        // This is only an alias. Non-companion civilians, NPCs, static spawn NPCs and floor labels
        // all use the small font, paired with _smallNameMeasureCache.
        DynamicSpriteFont nameFont = scaledSmallFont;

        foreach (Player entity in _entityRenderList)
        {
            // Dead or ghost entities get no label, hover test, bubble or LOD sample.
            if (entity.IsDead || entity.IsGhost)
            {
                continue;
            }

            // A companion owned by the local player always draws at full opacity. Every other
            // entity fades by distance, measured from its visual position.
            float nameOpacity = CompanionMinimapState.IsOwned(entity, _worldState.LocalPlayer)
                ? 1f
                : GetNameOpacityForDistance(entity.VisualX, entity.VisualY);

            Vector2 worldPos = _mapRenderer.EntityToWorld(entity.VisualX, entity.VisualY);
            // The jump offset is multiplied by 32 so the label anchor rises together with the
            // jumping model.
            float jumpOffset = entity.JumpHeightOffset * 32f;

            // Compute modern character height for proper float-height calculation.
            // Companions go through the same accessor as the renderer so overrides apply.
            float modernCharHeight = 110f;
            // The pattern only matches a non-null float, so a null height or a companion that
            // can't be drawn leaves the 110 default. Passing the model zoom lets the returned
            // height follow the model's size.
            if (CanDrawMaleCompanion(entity)
                && _characterModelManager.GetLiveCompanionNameHeight(
                        (int)entity.Mesh, _playerModelZoom) is float modernCHeight)
            {
                modernCharHeight = modernCHeight;
            }
            else if (IsQualarex3DPreview(entity) || CanDrawLiveQualarex(entity))
            {
                // Qualarex (male mesh 50010) was falling into the 110 fallback and
                // sinking his name into the head; use his measured model bounds
                // (a larger character) so "Qualarex" floats above the crown.
                if (_characterModelManager.GetNpcModelBounds(50010) is { } qualarexBounds)
                {
                    // The height is the bounds' vertical extent times 100 times the model zoom,
                    // plus 8 of clearance. An extent of 1.8 at zoom 1 gives 188. When no bounds
                    // are returned, the 110 default stays.
                    modernCharHeight = (qualarexBounds.Item2.Y - qualarexBounds.Item1.Y)
                        * (100f * _playerModelZoom) + 8f;
                }
            }
            // The third argument lifts the anchor above the feet by the label height plus the
            // jump. The negated X/Y is the same convention every WorldToScreen call here uses.
            Vector2 entityScreen = _characterModelManager.WorldToScreen(
                -worldPos.X, -worldPos.Y, modernCharHeight + jumpOffset);

            // LOD debug overlay — only collected when ShowLodDebug is on.
            if (CharacterModelManager.ShowLodDebug
                && _characterModelManager != null
                && !_drawnModernPlayerLods.ContainsKey(entity.UID))
            {
                // A sample is only queued for entities with no entry in _drawnModernPlayerLods.
                // Entities that have an entry get their LOD tag drawn above the name further down
                // instead.
                var entityPos = new Vector3(-worldPos.X, MeasuredActorHeight(worldPos), -worldPos.Y * SkinnedModelRenderer.DepthScale);
                int lodLevel = _characterModelManager.GetLodLevel(entityPos);
                // The distance is horizontal only: the X and Z differences from the LOD reference
                // position. Height is ignored.
                float dist = entityPos.X - _characterModelManager.LodReferencePosition.X;
                float distZ = entityPos.Z - _characterModelManager.LodReferencePosition.Z;
                float distMag = MathF.Sqrt(dist * dist + distZ * distZ);
                Vector2 lodScreen = _characterModelManager.WorldToScreen(
                    -worldPos.X, -worldPos.Y, 160f + jumpOffset);
                // Each tuple holds the tag's screen point 160 above the feet plus jump, the LOD
                // level, the horizontal distance and a trailing 0.
                _characterModelManager.LodDebugData.Add((lodScreen, lodLevel, distMag, 0));
            }

            // Draw name for monsters — red name with level + HP bar, only for the
            // monster currently hovered and only while the window is active.
            if (entity.IsMonster)
            {
                // Only the single hovered monster gets a label, and only while the game window is
                // active. Every monster still reaches the continue below, so none falls through to
                // the player label code.
                if (entity.UID == _hoveredMonsterUid && Game.IsActive)
                {
                    // The display name falls back in order: the config name, then the entity name,
                    // then "Monster:" plus the mesh id.
                    var monsterConfig = _characterModelManager?.GetMonsterConfig(entity.Name, (int)entity.Mesh);
                    string displayName = monsterConfig?.Name ?? entity.Name;
                    if (string.IsNullOrEmpty(displayName))
                        displayName = $"Monster:{entity.Mesh}";

                    // A monster with no config is shown as level 1.
                    int level = monsterConfig?.Level ?? 1;
                    string nameText = $"Lv.{level} {displayName}";

                    // The cache key is the full "Lv.N name" text, so each name and level pair is
                    // measured once per render scale.
                    if (!_nameMeasureCache.TryGetValue(nameText, out Vector2 nameSize))
                    {
                        nameSize = scaledNameFont.MeasureString(nameText);
                        _nameMeasureCache[nameText] = nameSize;
                    }
                    // Truncating to int snaps the label to whole pixels. The bottom of the text
                    // sits on the projected anchor.
                    Vector2 namePos = new Vector2(
                        (int)(entityScreen.X - nameSize.X / 2f),
                        (int)(entityScreen.Y - nameSize.Y));

                    // The shadow is drawn first at (+1, +1) so that deferred order puts it under
                    // the orange-red text.
                    scaledNameFont.DrawText(spriteBatch, nameText, namePos + new Vector2(1, 1), ApplyOpacity(Color.Black, nameOpacity));
                    scaledNameFont.DrawText(spriteBatch, nameText, namePos, ApplyOpacity(Color.OrangeRed, nameOpacity));

                    // HP Bar
                    float barWidth = 60f * renderScale;
                    float barHeight = 5f * renderScale;
                    // The bar starts 2 scaled pixels below the name and is centred on the anchor,
                    // 60 by 5 before scaling.
                    float barY = namePos.Y + nameSize.Y + 2f * renderScale;
                    float barX = entityScreen.X - barWidth / 2f;

                    int maxHp = monsterConfig?.MaxLife ?? 100;
                    // The entity's own MaxHitPoints is preferred, then the config MaxLife (default
                    // 100). The bar shows full only when both are zero or less. For example, 30 of
                    // 120 HP gives 0.25.
                    float hpPercent = entity.MaxHitPoints > 0
                        ? (float)entity.HitPoints / entity.MaxHitPoints
                        : maxHp > 0 ? (float)entity.HitPoints / maxHp : 1f;
                    // Clamping keeps overheal or negative HP from drawing the fill outside the
                    // bar.
                    hpPercent = Math.Clamp(hpPercent, 0f, 1f);

                    // Draw order matters: the full-width dark red background first, then the fill
                    // at barWidth times the percentage, then the border on top.
                    DrawHealthBarRect(spriteBatch, barX, barY, barWidth, barHeight, ApplyOpacity(Color.DarkRed, nameOpacity));

                    // 0.5 and 0.25 are exclusive thresholds: exactly 0.5 draws yellow and exactly
                    // 0.25 draws red.
                    Color barColor = hpPercent > 0.5f ? Color.LimeGreen
                        : hpPercent > 0.25f ? Color.Yellow
                        : Color.Red;
                    DrawHealthBarRect(spriteBatch, barX, barY, barWidth * hpPercent, barHeight, ApplyOpacity(barColor, nameOpacity));

                    DrawHealthBarBorder(spriteBatch, barX, barY, barWidth, barHeight, ApplyOpacity(Color.Black, nameOpacity));
                }
                // This is reached for hovered and unhovered monsters alike, so monsters never get
                // a name, bubble or speaking icon from the branches below.
                continue;
            }

            // Check hover over the player's name or above-head text
            string name = !string.IsNullOrEmpty(entity.Name) ? entity.Name : $"UID:{entity.UID}";
            // An entity with an empty name is labelled "UID:" plus its UID, and that text is also
            // the cache key.
            bool isHovered = false;
            // Civilians, companions included, use a gold or light-blue label that dims unless
            // hovered. Every other non-monster takes the else branch, where player name colours
            // apply and hover never dims the text.
            if (entity.IsCivilian)
            {
                // Civilian detection: use character model hitbox on screen.
                // Companions use the bigger font so the name reads at the same
                // visual weight as a player's / guard's over-the-head label.
                bool isCompanionCiv = entity.IsCompanion;
                // The font and cache are picked together. A size cached from the large font would
                // be wrong for the small one, since both caches are keyed by text alone.
                DynamicSpriteFont nameFontToUse = isCompanionCiv ? scaledNameFont : nameFont;
                Dictionary<string, Vector2> cacheToUse = isCompanionCiv ? _nameMeasureCache : _smallNameMeasureCache;
                if (!cacheToUse.TryGetValue(name, out Vector2 nameSize))
                {
                    nameSize = nameFontToUse.MeasureString(name);
                    cacheToUse[name] = nameSize;
                }
                Vector2 namePos = new Vector2(
                    (int)(entityScreen.X - nameSize.X / 2f),
                    (int)(entityScreen.Y - nameSize.Y));

                // The name hitbox pads 10 px left, 14 px right, 24 px above and 16 px below the
                // text. An 80x20 name at (100, 50) gives the rectangle (90, 26, 104, 60).
                Rectangle nameRect = new Rectangle((int)namePos.X - 10, (int)namePos.Y - 24, (int)nameSize.X + 24, (int)nameSize.Y + 40);
                isHovered = nameRect.Contains(mouseX, mouseY);

                // Check model hitbox for civilians
                if (!isHovered)
                {
                    // The body rectangle is projected at height 0, so it stands on the feet. At
                    // zoom 1.5 it is 90 px wide and 150 px tall.
                    Vector2 modelScreen = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 0f);
                    float zoom = _mapRenderer.EffectiveZoom;
                    float hitHalfW = 30f * zoom;
                    float hitH = 100f * zoom;
                    // The body hitbox is 60 units wide times zoom and 100 times zoom tall,
                    // with its bottom edge at the model's feet.
                    Rectangle hitRect = new Rectangle(
                        (int)(modelScreen.X - hitHalfW),
                        (int)(modelScreen.Y - hitH),
                        (int)(hitHalfW * 2),
                        (int)hitH);
                    isHovered = hitRect.Contains(mouseX, mouseY);
                }

                // Companions: light blue name, never dimmed by hover state.
                float effectiveOpacity = isCompanionCiv
                    ? nameOpacity
                    : (isHovered ? nameOpacity : nameOpacity * 0.45f);
                // A non-hovered, non-companion civilian at distance opacity 0.8 draws gold at
                // 0.36, while a companion stays at 0.8 in light blue.
                Color nameColor = isCompanionCiv
                    ? new Color(180, 230, 255)
                    : Color.Gold;

                // Draw name — no background box, just text
                nameFontToUse.DrawText(spriteBatch, name, namePos + new Vector2(1, 1), ApplyOpacity(Color.Black, effectiveOpacity));
                nameFontToUse.DrawText(spriteBatch, name, namePos, ApplyOpacity(nameColor, effectiveOpacity));

                // Pending-advice "!" cue over Qualarex's head when he has a new tip.
                if (entity.CompanionHasPendingAdvice &&
                    CompanionMinimapState.IsOwned(entity, _worldState.LocalPlayer))
                {
                    // The cue uses Game.FontSystem at 30 scaled points and is measured every
                    // frame, not cached. It sits 5 scaled px above the name and is drawn at full
                    // opacity regardless of distance, with a 2-scaled-px shadow.
                    const string bang = "!";
                    DynamicSpriteFont bangFont = Game.FontSystem.GetFont(30f * renderScale);
                    Vector2 bangSize = bangFont.MeasureString(bang);
                    Vector2 bangPos = new Vector2(
                        entityScreen.X - bangSize.X / 2f,
                        namePos.Y - bangSize.Y - 5f * renderScale);

                    bangFont.DrawText(spriteBatch, bang, bangPos + new Vector2(2f * renderScale, 2f * renderScale), Color.Black);
                    bangFont.DrawText(spriteBatch, bang, bangPos, Color.Gold);
                }

                if (isCompanionCiv)
                {
                    // The state indicator is anchored at the feet. It receives the map zoom and
                    // the total game seconds as its time input.
                    Vector2 md = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 0f);
                    CompanionStateIndicator.Draw(spriteBatch, Game.Pixel, entity.CompanionBehaviorState,
                        md.X, md.Y, _mapRenderer.EffectiveZoom, (float)gameTime.TotalGameTime.TotalSeconds);
                }

                // Hover portrait — companions with a dedicated portrait use it;
                // other NPCs and plain players fall back to the shared face atlas.
                if (isHovered)
                {
                    // The portrait is a 28-scaled-px square set 3 scaled px left of the name and
                    // centred on its height. A 20 px tall name at scale 1 places it 4 px above
                    // namePos.Y.
                    float portraitSize = 28f * renderScale;
                    float portraitGap = 3f * renderScale;
                    Vector2 portraitPos = new Vector2(
                        namePos.X - portraitSize - portraitGap,
                        namePos.Y + (nameSize.Y - portraitSize) / 2f);
                    // A dedicated companion portrait takes precedence. The shared atlas is used
                    // only when it is loaded and has this face; otherwise no portrait is drawn.
                    if (CompanionFacePortraits.HasDedicatedPortrait(entity))
                    {
                        _companionFacePortraits.TryDraw(spriteBatch, entity, portraitPos, effectiveOpacity, renderScale);
                    }
                    else if (_playerFaceAtlas != null && _playerFaceAtlas.IsLoaded
                        && _playerFaceAtlas.HasFace(entity.Face))
                    {
                        _playerFaceAtlas.DrawFace(spriteBatch, entity.Face, portraitPos, effectiveOpacity, renderScale);
                    }
                }

                // Only one bubble is drawn: a chat bubble wins over a thinking bubble. Both use
                // the undimmed distance opacity, so a bubble stays readable while the name is
                // dimmed.
                if (_chatBubbleDisplay.HasBubble(entity.UID))
                {
                    DynamicSpriteFont bubbleFont = Game.CinzelFontSystem.GetFont(14f * renderScale);
                    _chatBubbleDisplay.DrawBubble(spriteBatch, Game.Pixel, bubbleFont,
                        entityScreen.X, namePos.Y, entity.UID, nameOpacity);
                }
                else if (_chatBubbleDisplay.HasThinkingBubble(entity.UID))
                {
                    DynamicSpriteFont bubbleFont = Game.CinzelFontSystem.GetFont(14f * renderScale);
                    _chatBubbleDisplay.DrawThinkingBubble(spriteBatch, Game.Pixel, bubbleFont,
                        entityScreen.X, namePos.Y, entity.UID, nameOpacity);
                }
            }
            else
            {
                // Non-civilian: use name hitbox (name text + small area below for model body)
                if (!_nameMeasureCache.TryGetValue(name, out Vector2 nameSize))
                {
                    // Non-civilians always use the large font and its cache.
                    nameSize = scaledNameFont.MeasureString(name);
                    _nameMeasureCache[name] = nameSize;
                }
                Vector2 namePos = new Vector2(
                    (int)(entityScreen.X - nameSize.X / 2f),
                    (int)(entityScreen.Y - nameSize.Y));

                // Name hitbox with padding
                bool checkHover = false;
                // This is the same padded name rectangle as for civilians. For players, hover only
                // controls whether the portrait appears.
                Rectangle nameRect = new Rectangle((int)namePos.X - 10, (int)namePos.Y - 24, (int)nameSize.X + 24, (int)nameSize.Y + 40);
                checkHover = nameRect.Contains(mouseX, mouseY);

                // Also check the model body below the name (approximate character area)
                if (!checkHover)
                {
                    Vector2 modelScreen = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 0f);
                    float modelZoom = _mapRenderer.EffectiveZoom;
                    float hitHalfW = 30f * modelZoom;
                    float hitH = 100f * modelZoom;
                    Rectangle modelRect = new Rectangle(
                        (int)(modelScreen.X - hitHalfW),
                        (int)(modelScreen.Y - hitH),
                        (int)(hitHalfW * 2),
                        (int)hitH);
                    checkHover = modelRect.Contains(mouseX, mouseY);
                }

                // Draw name — no background box, just text
                scaledNameFont.DrawText(spriteBatch, name, namePos + new Vector2(1, 1), ApplyOpacity(GetPlayerNameShadowColor(entity), nameOpacity));
                // Player colours and shadows come from GetPlayerNameColor and
                // GetPlayerNameShadowColor and only fade with distance, never with hover.
                scaledNameFont.DrawText(spriteBatch, name, namePos, ApplyOpacity(GetPlayerNameColor(entity), nameOpacity));

                // Baseline for the chat bubble
                float speakBaseY = namePos.Y;

                // LOD debug label: drawn above the player's name.
                if (CharacterModelManager.ShowLodDebug && _drawnModernPlayerLods.TryGetValue(entity.UID, out int dbgLodLevel))
                {
                    // Any level other than 0, 1 or 2, negative values included, is shown as "LOD
                    // 3".
                    string lodText = dbgLodLevel switch { 0 => "LOD 0", 1 => "LOD 1", 2 => "LOD 2", _ => "LOD 3" };
                    if (!_smallNameMeasureCache.TryGetValue(lodText, out Vector2 lodSize))
                    {
                        lodSize = scaledSmallFont.MeasureString(lodText);
                        _smallNameMeasureCache[lodText] = lodSize;
                    }
                    // The tag sits 4 scaled px above the name. Its background pads 4 scaled px on
                    // each side and 2 above and below, and Ceiling makes sure fractional text
                    // widths are still covered.
                    Vector2 lodPos = new Vector2(
                        (int)(entityScreen.X - lodSize.X / 2f),
                        (int)(namePos.Y - lodSize.Y - 4f * renderScale));
                    Rectangle lodBg = new Rectangle(
                        (int)(lodPos.X - 4f * renderScale),
                        (int)(lodPos.Y - 2f * renderScale),
                        (int)MathF.Ceiling(lodSize.X + 8f * renderScale),
                        (int)MathF.Ceiling(lodSize.Y + 4f * renderScale));
                    // The background uses 75% of the name opacity so the cyan text stays readable
                    // over the scene.
                    spriteBatch.Draw(Game.Pixel, lodBg, ApplyOpacity(Color.Black, nameOpacity * 0.75f));
                    scaledSmallFont.DrawText(spriteBatch, lodText, lodPos, ApplyOpacity(Color.Cyan, nameOpacity));

                    // Anchor any chat bubble above the LOD tag.
                    speakBaseY = lodBg.Y - 2f * renderScale;
                }

                // Draw face portrait to the left of name when hovered
                if (checkHover && _playerFaceAtlas != null && _playerFaceAtlas.IsLoaded && _playerFaceAtlas.HasFace(entity.Face))
                {
                    // Unlike civilians, players have no dedicated-portrait path. The atlas face is
                    // drawn at the undimmed name opacity.
                    float portraitSize = 28f * renderScale;
                    float portraitGap = 3f * renderScale;
                    Vector2 portraitPos = new Vector2(
                        namePos.X - portraitSize - portraitGap,
                        namePos.Y + (nameSize.Y - portraitSize) / 2f);
                    _playerFaceAtlas.DrawFace(spriteBatch, entity.Face, portraitPos, nameOpacity, renderScale);
                }

                // Speaking icon
                if (_voiceChatManager != null)
                {
                    // With no local player, the comparison is against UID 0. The local entity
                    // shows the icon while transmitting, and others show it while the voice
                    // manager reports them speaking.
                    bool isLocal = entity.UID == (_worldState.LocalPlayer?.UID ?? 0);
                    bool showSpeaking = isLocal
                        ? _voiceChatManager.IsTransmitting
                        : _voiceChatManager.IsSpeaking(entity.UID);

                    if (showSpeaking)
                    {
                        // The icon starts 4 unscaled px right of the name's right edge, aligned to
                        // the name's top.
                        DrawSpeakingIcon(spriteBatch, namePos.X + nameSize.X + 4f, namePos.Y, nameOpacity);
                    }
                }

                // Chat bubble or custom text above player (works for teammates and airbotted players)
                if (_chatBubbleDisplay.HasBubble(entity.UID))
                {
                    // speakBaseY is the name top, or the top of the LOD tag minus 2 scaled px when
                    // that tag is shown, so the bubble never covers it.
                    DynamicSpriteFont bubbleFont = Game.CinzelFontSystem.GetFont(14f * renderScale);
                    _chatBubbleDisplay.DrawBubble(spriteBatch, Game.Pixel, bubbleFont,
                        entityScreen.X, speakBaseY, entity.UID, nameOpacity);
                }
                else if (_chatBubbleDisplay.HasThinkingBubble(entity.UID))
                {
                    DynamicSpriteFont bubbleFont = Game.CinzelFontSystem.GetFont(14f * renderScale);
                    _chatBubbleDisplay.DrawThinkingBubble(spriteBatch, Game.Pixel, bubbleFont,
                        entityScreen.X, speakBaseY, entity.UID, nameOpacity);
                }
            }
        }

        // Draw names for NPCs (simulated or static)
        foreach (Npc npc in _npcRenderList)
        {
            // An NPC with no name gets nothing: no label, no hover and no bubble.
            if (string.IsNullOrEmpty(npc.Name))
                continue;

            string name = npc.Name;
            float nameOpacity = GetNameOpacityForDistance(npc.VisualX, npc.VisualY);
            Vector2 worldPos = _mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY);
            // Modern companion meshes use their live name height, with zoom adjusted by npc.Scale
            // relative to 100. A height of 150 is used when none is
            // returned. Other NPCs use 100 as the height.
            float modernCHeight = Companion3DPolicy.IsModernCompanionMesh(npc.Mesh)
                ? _characterModelManager.GetLiveCompanionNameHeight(npc.Mesh, _playerModelZoom * (npc.Scale / 100f))
                    ?? 150f
                : 100f;
            // For example, an NPC Scale of 150 at model zoom 1 asks for the companion height at
            // zoom 1.5.
            Vector2 npcScreen = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, modernCHeight);

            // Simulated NPCs have billboard sprites above their heads —
            // raise the name tag so it doesn't overlap the glyph.
            if (_simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(npc.Mesh))
            {
                // The lift is 40 units times the map zoom, so at zoom 2 the label moves up 80 px.
                npcScreen.Y -= 40f * _mapRenderer.EffectiveZoom;

                // One-shot diagnostic: log the billboard direction chosen for this NPC.
                if (_loggedNpcDirs.Add(npc.UID))
                {
                    LogFile.Write($"[NPC-DIR] {name} mesh={npc.Mesh} direction={(int)npc.Direction} " +
                        $"-> billboard dir{RenraDex.Game.Rendering.SimulatedNpcSystem.ResolveBillboardDirection((int)npc.Direction)}");
                }
            }

            // NPC names share the small cache with non-companion civilian names and LOD tags. This
            // is valid because all three are measured with the small font.
            if (!_smallNameMeasureCache.TryGetValue(name, out Vector2 nameSize))
            {
                nameSize = nameFont.MeasureString(name);
                _smallNameMeasureCache[name] = nameSize;
            }
            Vector2 namePos = new Vector2(
                (int)(npcScreen.X - nameSize.X / 2f),
                (int)(npcScreen.Y - nameSize.Y));

            // Hover detection: simulated NPC hover, the name hitbox, or the body hitbox.
            bool npcHovered = false;
            // The hover checks run in order and stop at the first hit: the simulated system's own
            // hover, then the padded name rectangle, then the body rectangle at the feet.
            if (_simulatedNpcSystem != null && _simulatedNpcSystem.IsNpcHovered(npc.UID))
                npcHovered = true;
            if (!npcHovered)
            {
                Rectangle nameRect = new Rectangle((int)namePos.X - 10, (int)namePos.Y - 24, (int)nameSize.X + 24, (int)nameSize.Y + 40);
                npcHovered = nameRect.Contains(mouseX, mouseY);
            }
            if (!npcHovered)
            {
                Vector2 modelScreen = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 0f);
                float modelZoom = _mapRenderer.EffectiveZoom;
                float hitHalfW = 30f * modelZoom;
                float hitH = 100f * modelZoom;
                Rectangle modelRect = new Rectangle(
                    (int)(modelScreen.X - hitHalfW),
                    (int)(modelScreen.Y - hitH),
                    (int)(hitHalfW * 2),
                    (int)hitH);
                npcHovered = modelRect.Contains(mouseX, mouseY);
            }
            // The same 45% dimming as civilians. An NPC at opacity 1 draws at 0.45 until hovered.
            float npcOpacity = npcHovered ? nameOpacity : nameOpacity * 0.45f;

            // Draw name — no background box
            nameFont.DrawText(spriteBatch, name, namePos + new Vector2(1, 1), ApplyOpacity(Color.Black, npcOpacity));
            nameFont.DrawText(spriteBatch, name, namePos, ApplyOpacity(Color.Gold, npcOpacity));

            // Draw chat bubble above simulated NPC
            if (_chatBubbleDisplay.HasBubble(npc.UID))
            {
                // NPCs only get chat bubbles, no thinking bubble, and it is anchored at the name
                // top with the undimmed opacity.
                DynamicSpriteFont bubbleFont = Game.CinzelFontSystem.GetFont(14f * renderScale);
                _chatBubbleDisplay.DrawBubble(spriteBatch, Game.Pixel, bubbleFont,
                    npcScreen.X, namePos.Y, npc.UID, nameOpacity);
            }
        }

        // Sob (static spawn) NPCs — hover name tags
        foreach (SobNpc sobNpc in _sobNpcRenderList)
        {
            // Static spawn NPCs follow the NPC path: skipped when unnamed, small font and cache,
            // gold text dimmed unless hovered. They have no bubble or portrait.
            if (string.IsNullOrEmpty(sobNpc.Name))
                continue;

            string name = sobNpc.Name;
            float nameOpacity = GetNameOpacityForDistance(sobNpc.VisualX, sobNpc.VisualY);
            Vector2 worldPos = _mapRenderer.EntityToWorld(sobNpc.VisualX, sobNpc.VisualY);
            // Sob NPCs use a fixed label height of 100. No model-based height applies to
            // them.
            Vector2 npcScreen = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 100f);

            // Simulated NPCs have billboard sprites above their heads —
            // raise the name tag so it doesn't overlap the glyph.
            if (_simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(sobNpc.Mesh))
            {
                // The same mesh-based lift as NPCs, without the one-time direction log.
                npcScreen.Y -= 40f * _mapRenderer.EffectiveZoom;
            }

            if (!_smallNameMeasureCache.TryGetValue(name, out Vector2 nameSize))
            {
                nameSize = nameFont.MeasureString(name);
                _smallNameMeasureCache[name] = nameSize;
            }
            Vector2 namePos = new Vector2(
                (int)(npcScreen.X - nameSize.X / 2f),
                (int)(npcScreen.Y - nameSize.Y));

            // The hover order matches the NPC loop: the simulated hover state, then the name
            // rectangle, then the body rectangle.
            bool npcHovered = false;
            if (_simulatedNpcSystem != null && _simulatedNpcSystem.IsNpcHovered(sobNpc.UID))
                npcHovered = true;
            if (!npcHovered)
            {
                Rectangle nameRect = new Rectangle((int)namePos.X - 10, (int)namePos.Y - 24, (int)nameSize.X + 24, (int)nameSize.Y + 40);
                npcHovered = nameRect.Contains(mouseX, mouseY);
            }
            if (!npcHovered)
            {
                Vector2 modelScreen = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 0f);
                float modelZoom = _mapRenderer.EffectiveZoom;
                float hitHalfW = 30f * modelZoom;
                float hitH = 100f * modelZoom;
                Rectangle modelRect = new Rectangle(
                    (int)(modelScreen.X - hitHalfW),
                    (int)(modelScreen.Y - hitH),
                    (int)(hitHalfW * 2),
                    (int)hitH);
                npcHovered = modelRect.Contains(mouseX, mouseY);
            }
            float npcOpacity = npcHovered ? nameOpacity : nameOpacity * 0.45f;

            nameFont.DrawText(spriteBatch, name, namePos + new Vector2(1, 1), ApplyOpacity(Color.Black, npcOpacity));
            nameFont.DrawText(spriteBatch, name, namePos, ApplyOpacity(Color.Gold, npcOpacity));
        }

        // Floor item names are drawn here, in the world pass — not in a later
        // screen UI batch — so a dropped item's nameplate can never paint
        // over the inventory/shop/backpack panels.
        DrawFloorLootLabels(spriteBatch, nameFont, renderScale);

        // End submits every queued draw in call order. It has to come after the floor loot labels
        // so those stay in this world batch.
        spriteBatch.End();
    }

    /// <summary>
    /// Small green speaking icon (sound wave) drawn next to a player's name label.
    /// </summary>
    private void DrawSpeakingIcon(SpriteBatch spriteBatch, float x, float y, float opacity)
    {
        // Without the shared pixel texture, nothing is drawn.
        Texture2D pixel = Game.Pixel;
        if (pixel == null) return;

        Color color = ApplyOpacity(Color.Lime, opacity);
        Color dim = ApplyOpacity(Color.Lime * 0.75f, opacity);

        // Simple speaker icon: small rectangle + sound waves
        int ix = (int)x;
        // The icon is drawn in fixed pixel sizes that ignore the render scale: at most 12 px wide
        // and 10 px tall, shifted 2 px below the name top.
        int iy = (int)y + 2;

        // Speaker body (small rectangle)
        spriteBatch.Draw(pixel, new Rectangle(ix, iy + 3, 4, 6), color);
        // Sound wave bar 1
        spriteBatch.Draw(pixel, new Rectangle(ix + 4, iy + 2, 2, 8), color);
        // Sound wave bar 2 (taller)
        spriteBatch.Draw(pixel, new Rectangle(ix + 6, iy + 1, 1, 10), color);
        // Sound wave bars 3 and 4 (dimmer)
        spriteBatch.Draw(pixel, new Rectangle(ix + 9, iy + 3, 1, 6), dim);
        // Multiplying the Color by 0.7 scales every channel, alpha included, so the outermost bar
        // is fainter than the dim bars.
        spriteBatch.Draw(pixel, new Rectangle(ix + 11, iy + 1, 1, 10), dim * 0.7f);
    }

    /// <summary>
    /// Starts at most one preparation. It returns when the fallback textures are disposed, complete
    /// or already being prepared, so repeated calls are harmless; otherwise it is given the Content
    /// folder under the application base directory and a null second argument.
    /// </summary>
    private void BeginFallbackTexturePreparation()
    {
        if (_fallbackTexturesDisposed || _fallbackTexturesComplete || _fallbackTexturePreparation != null)
            return;

        _fallbackTexturePreparation = new FallbackTexturePreparation(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"), null);
    }
}
