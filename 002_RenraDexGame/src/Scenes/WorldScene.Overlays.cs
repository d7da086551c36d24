/*
 * Draws the world scene's screen overlays and its player markers, and fires a deferred city-name
 * banner once no transition is in the way. The loading screen, the two red centre messages and the
 * curtain transition each open and close their own SpriteBatch. The eye-glow, tile, entity and
 * player helpers draw into a batch the caller must already have begun. Fade and layout come from
 * fields of the class: countdown timers, message text, curtain progress and flicker values, and
 * the loader's progress. Every color is multiplied by an alpha, so one value fades a whole
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Content;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using RenraDex.Game.Scenes;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Called repeatedly. The banner fires only when a name is pending, the intro effect
        /// exists, and neither the curtain nor a teleport transition is active. Until then the name
        /// stays queued for a later call.
        /// </summary>
        private void CheckPendingCityIntro()
        {
            // The city name banner is suppressed while a teleport transition is
            // playing, so a city change that lands mid-transition still
            // gets shown once the banner's idle window opens again.
            if (_pendingCityIntroName == null) return;
            // Without an effect object the name is kept rather than dropped, so it can still show
            // once the effect exists.
            if (_cityIntroEffect == null) return;
            if (_curtainActive) return;    // Wait for the curtain to finish
            if (_teleportTransition != null && _teleportTransition.IsActive) return;

            int viewW = Game.GraphicsDevice.Viewport.Width;
            int viewH = Game.GraphicsDevice.Viewport.Height;
            // The current viewport size is read at fire time, so the banner is laid out for the
            // window as it is now.
            _cityIntroEffect.TriggerEffect(_pendingCityIntroName, viewW, viewH);
            LogFile.Write($"[WorldScene] City intro effect fired (deferred): {_pendingCityIntroName}");
            // Clearing the name after triggering makes each pending city fire exactly once.
            _pendingCityIntroName = null;
        }

        /// <summary>
        /// Uses the content manager's root when it is initialized, else a Content folder beside the
        /// executable. The read runs with no way to cancel.
        /// </summary>
        private static string ReadLoadingTipsContent() =>
            UiContentReader.Capture(GameContentManager.IsInitialized ? GameContentManager.ContentRoot : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"))
                           .ReadText("config/loading_tips.txt", CancellationToken.None);

        /// <summary>
        /// Returns the same tip on every call until _currentLoadingTip is set back to null, so the
        /// text does not flicker between frames.
        /// </summary>
        private string GetCurrentLoadingTip()
        {
            if (_currentLoadingTip != null) return _currentLoadingTip;

            // When the catalog has nothing yet (null or empty), the method returns null without
            // caching, so a later frame asks again and can still pick a tip.
            var tips = _loadingTipCatalog.GetOrRequest();
            if (tips == null || tips.Count == 0) return null;

            // Random.Shared.Next(count) yields 0 to count-1, so the index is always in range.
            _currentLoadingTip = tips[Random.Shared.Next(tips.Count)];
            return _currentLoadingTip;
        }

        /// <summary>
        /// The measurement scope is disposed when the method exits, so early returns are timed too.
        /// The alpha parameter fades every element together.
        /// </summary>
        private void DrawLoadingScreenOverlay(SpriteBatch spriteBatch, int width, int height, float alpha)
        {
            using var loadingOverlayMeasurement = RenraDex.Game.UI.FrameDiagnostics.Measure("LoadingOverlay");
            // Nearly transparent frames return before Begin, so no batch is left open.
            if (alpha <= 0.01f) return;

            var fontSystem = Game.CinzelFontSystem;
            if (fontSystem == null) return;
            var pixel = Game.Pixel;
            if (pixel == null) return;

            string mapName = string.Empty;
            if (_mapLoader != null)
            {
                // Prefers the registry's display name, then the loaded map's header name, then
                // empty. An empty name just skips the title line.
                string name = RenraDex.Core.Maps.MapRegistry.GetMapEntry(_mapLoader.CurrentMapId)?.DisplayName
                              ?? _mapLoader.CurrentMap?.Header.Name
                              ?? string.Empty;
                mapName = name;
            }
            var tip = GetCurrentLoadingTip();
            // With no loader the progress is 0, so only the empty bar background is drawn.
            float progress = _mapLoader?.LoadProgress ?? 0f;

            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.AlphaBlend,
                samplerState: null,
                depthStencilState: null,
                rasterizerState: null,
                effect: null,
                transformMatrix: null);

            // Multiplying a Color by alpha scales all four channels, which is the form AlphaBlend
            // expects for a fade.
            Color white       = Color.White   * alpha;
            Color subdued     = new Color(210, 210, 230) * alpha;
            Color barBgColor  = new Color(40,  40,  60)  * alpha;
            Color barFillColor= new Color(220, 200, 110) * alpha;

            if (!string.IsNullOrEmpty(mapName))
            {
                var nameFont = fontSystem.GetFont(40f);
                var nameSize = nameFont.MeasureString(mapName);
                // Centred horizontally at 30% of the height: width 1280 and text 400 wide gives x
                // = 440.
                var namePos  = new Vector2((width - nameSize.X) * 0.5f, height * 0.3f);
                spriteBatch.DrawString(nameFont, mapName, namePos, white);
            }

            if (!string.IsNullOrEmpty(tip))
            {
                var tipFont = fontSystem.GetFont(18f);
                var tipSize = tipFont.MeasureString(tip);
                var tipPos  = new Vector2((width - tipSize.X) * 0.5f, height * 0.48f);
                spriteBatch.DrawString(tipFont, tip, tipPos, subdued);
            }

            // The bar is 40% of the screen wide and 4 px tall, at 62% of the height. Width 1000
            // gives a 400 px bar starting at x = 300.
            int barWidth  = (int)(width * 0.4f);
            int barHeight = 4;
            int barX      = (width - barWidth) / 2;
            int barY      = (int)(height * 0.62f);
            spriteBatch.Draw(pixel, new Rectangle(barX, barY, barWidth, barHeight), barBgColor);
            // Clamping keeps a progress outside 0..1 from drawing past the bar or giving a
            // negative width. A zero-width fill is skipped.
            int fillWidth = (int)(barWidth * MathHelper.Clamp(progress, 0f, 1f));
            if (fillWidth > 0)
                spriteBatch.Draw(pixel, new Rectangle(barX, barY, fillWidth, barHeight), barFillColor);

            spriteBatch.End();
        }

        /// <summary>
        /// Elapsed time is 6 minus the countdown, so the fade-in lines up only when the timer
        /// starts at 6 seconds.
        /// </summary>
        private void DrawCenterBroadcast(SpriteBatch spriteBatch)
        {
            if (_centerBroadcastTimer <= 0f || string.IsNullOrEmpty(_centerBroadcastText)) return;

            var interFont = Game.CinzelFontSystem;
            if (interFont == null) return;

            int screenWidth = Game.GraphicsDevice.Viewport.Width;
            int screenHeight = Game.GraphicsDevice.Viewport.Height;

            // Alpha: fade in over 0.25s, hold, fade out over 1s
            float elapsed = 6.0f - _centerBroadcastTimer;
            float alpha = 1f;
            // Worked values: timer 5.9 gives elapsed 0.1 and alpha 0.4. Timer 0.5 gives alpha 0.5.
            // Anywhere between, alpha stays 1.
            if (elapsed < 0.25f) alpha = (elapsed / 0.25f);
            else if (_centerBroadcastTimer < 1.0f) alpha = (_centerBroadcastTimer / 1.0f);
            alpha = MathHelper.Clamp(alpha, 0f, 1f);

            string displayMsg = _centerBroadcastText;

            float maxW = screenWidth * 0.92f;
            int fontSize = 46;
            var dynamicFont = interFont.GetFont(fontSize);
            var textSize = dynamicFont.MeasureString(displayMsg);
            if (textSize.X > maxW)
            {
                // Shrinks the font in proportion to the overflow. With screen 1280 (maxW 1177.6)
                // and text 1500 wide, 46 × 0.785 becomes 36. The size never goes below 18, so very
                // long text can still exceed maxW. It is re-measured so centring uses the chosen
                // size's real width.
                fontSize = Math.Max(18, (int)(fontSize * (maxW / textSize.X)));
                dynamicFont = interFont.GetFont(fontSize);
                textSize = dynamicFont.MeasureString(displayMsg);
            }

            // Placed at 28% of the screen height, above the middle.
            Vector2 pos = new Vector2((screenWidth - textSize.X) * 0.5f, screenHeight * 0.28f);

            Color textColor = new Color(255, 50, 50) * alpha;
            Color shadowColor = new Color(0, 0, 0, 180) * alpha;

            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp,
                depthStencilState: null,
                rasterizerState: null,
                effect: null,
                transformMatrix: null);

            // The shadow is drawn first, 2 px down and right, so the red text sits on top of it.
            spriteBatch.DrawString(dynamicFont, displayMsg, pos + new Vector2(2, 2), shadowColor);
            spriteBatch.DrawString(dynamicFont, displayMsg, pos, textColor);

            spriteBatch.End();
        }

        /// <summary>
        /// Same fade and shrink logic as the broadcast, but with base size 24, minimum 14, at 10%
        /// of the height. It has its own timer and text, so both messages can show at once.
        /// </summary>
        private void DrawCenterTopMessage(SpriteBatch spriteBatch)
        {
            if (_centerTopTimer <= 0f || string.IsNullOrEmpty(_centerTopText)) return;

            var interFont = Game.CinzelFontSystem;
            if (interFont == null) return;

            int screenWidth = Game.GraphicsDevice.Viewport.Width;
            int screenHeight = Game.GraphicsDevice.Viewport.Height;

            // Alpha: fade in over 0.25s, hold, fade out over 1s
            float elapsed = 6.0f - _centerTopTimer;
            float alpha = 1f;
            if (elapsed < 0.25f) alpha = (elapsed / 0.25f);
            else if (_centerTopTimer < 1.0f) alpha = (_centerTopTimer / 1.0f);
            alpha = MathHelper.Clamp(alpha, 0f, 1f);

            string displayMsg = _centerTopText;

            float maxW = screenWidth * 0.92f;
            int fontSize = 24;
            var dynamicFont = interFont.GetFont(fontSize);
            var textSize = dynamicFont.MeasureString(displayMsg);
            if (textSize.X > maxW)
            {
                // Example: screen 1280 and text 1400 wide gives 24 × 0.841, which becomes 20.
                fontSize = Math.Max(14, (int)(fontSize * (maxW / textSize.X)));
                dynamicFont = interFont.GetFont(fontSize);
                textSize = dynamicFont.MeasureString(displayMsg);
            }

            Vector2 pos = new Vector2((screenWidth - textSize.X) * 0.5f, screenHeight * 0.1f);

            Color textColor = new Color(255, 50, 50) * alpha;
            Color shadowColor = new Color(0, 0, 0, 180) * alpha;

            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp,
                depthStencilState: null,
                rasterizerState: null,
                effect: null,
                transformMatrix: null);

            spriteBatch.DrawString(dynamicFont, displayMsg, pos + new Vector2(2, 2), shadowColor);
            spriteBatch.DrawString(dynamicFont, displayMsg, pos, textColor);

            spriteBatch.End();
        }

        /// <summary>
        /// As _curtainProgress goes from 0 to 1, the top bar and dragon move up and the bottom bar
        /// moves down from the centre. Black fills the screen beyond the bars.
        /// </summary>
        private void DrawCurtainTransition(SpriteBatch spriteBatch, double timeSeconds)
        {
            // Ease-out cubic moves fast at first, then slows: t = 0.5 gives 0.875. The input is
            // not clamped here.
            float EaseOutCubic(float t) => 1f - MathF.Pow(1f - t, 3f);

            var vp = Game.GraphicsDevice.Viewport;
            var pixel = Game.Pixel;

            int centerX = vp.Width / 2;
            int centerY = vp.Height / 2;

            float easedProg = EaseOutCubic(_curtainProgress);

            // Derive the exact split offsets and gap height
            int barHeight = _curtainBarTop?.Height ?? 0;
            int dragonHeight = _curtainDragon?.Height ?? 0;
            // h is how far the pieces must travel to clear the screen. Viewport 720 (centerY 360),
            // bar 80 and dragon 300 give h = 360 + 150 = 510. At full progress topY = 360 − 80 −
            // 510 = −230, fully off screen.
            int h = centerY + Math.Max(barHeight, dragonHeight / 2);
            int splitOffset = (int)(easedProg * h);

            // The bottom bar's own height sets where the black fill below it begins.
            int barBgHeight = _curtainBarBottom?.Height ?? 0;
            int topY = centerY - barHeight - splitOffset;
            int bottomY = centerY + splitOffset;

            // NonPremultiplied treats the colors as straight alpha, so the opaque black and the
            // textures blend without premultiplication.
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.NonPremultiplied,
                samplerState: null,
                depthStencilState: null,
                rasterizerState: null,
                effect: null,
                transformMatrix: null);

            // Fills the area above the top bar only while some of it is still on screen.
            if (topY > 0)
                spriteBatch.Draw(pixel, new Rectangle(0, 0, vp.Width, topY), Color.Black);

            int bottomBarEnd = bottomY + barBgHeight;
            if (bottomBarEnd < vp.Height)
                spriteBatch.Draw(pixel, new Rectangle(0, bottomBarEnd, vp.Width, vp.Height - bottomBarEnd), Color.Black);

            if (_curtainBarTop != null)
            {
                LoginCurtainRenderer.DrawBar(spriteBatch, _curtainBarTop, topY, vp.Width);
                if (_curtainBarShine != null)
                {
                    LoginCurtainRenderer.DrawShine(spriteBatch, _curtainBarShine, topY, vp.Width, isTop: true, timeSeconds);
                }
            }

            if (_curtainBarBottom != null)
            {
                LoginCurtainRenderer.DrawBar(spriteBatch, _curtainBarBottom, bottomY, vp.Width);
                if (_curtainBarShine != null)
                {
                    LoginCurtainRenderer.DrawShine(spriteBatch, _curtainBarShine, bottomY, vp.Width, isTop: false, timeSeconds);
                }
            }

            // Defaults to the screen centre, so the eye glow still has an anchor when there is no
            // dragon texture.
            int dragonX = centerX;
            int dragonY = centerY;
            if (_curtainDragon != null)
            {
                dragonX = centerX - _curtainDragon.Width / 2;
                // splitOffset is subtracted so the dragon rises with the top bar.
                dragonY = centerY - _curtainDragon.Height / 2 - splitOffset;

                if (_curtainDragonShine != null)
                {
                    _curtainDragonShine.DrawInCurtainBatch(
                        spriteBatch, 
                        _curtainDragon, 
                        new Vector2(dragonX, dragonY), 
                        timeSeconds,
                        rasterizerState: null);
                }
                else
                {
                    spriteBatch.Draw(_curtainDragon, new Vector2(dragonX, dragonY), Color.White);
                }
            }

            // The batch must end here because the blend state is fixed per Begin. The glow needs
            // an additive batch so overlapping squares brighten instead of covering each other.
            spriteBatch.End();

            // Begin NEW batch for Eye Glow (Additive blending)
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.Additive,
                samplerState: null,
                depthStencilState: null,
                rasterizerState: null,
                effect: null,
                transformMatrix: null);

            DrawCurtainEyeGlow(spriteBatch, pixel, dragonX, dragonY);

            spriteBatch.End();
        }

        /// <summary>
        /// All positions are offsets from the dragon's top-left corner, so sparks and eyes move
        /// with the dragon as the curtain opens.
        /// </summary>
        private void DrawCurtainEyeGlow(SpriteBatch spriteBatch, Texture2D pixel, int dragonX, int dragonY)
        {
            // --- Eye sparks ---
            foreach (var spark in _curtainEyeParticles)
            {
                // The Life/MaxLife ratio drives size and brightness: a higher ratio gives a
                // bigger, brighter spark.
                float progress = spark.Life / spark.MaxLife;
                Vector2 globalPos = new Vector2(dragonX + spark.Position.X, dragonY + spark.Position.Y);

                // Outer glow layer
                int glowSize = (int)(spark.Size * (0.3f + (progress * 0.7f)));
                if (glowSize < 2) glowSize = 2;
                Color outerGlow = new Color(255, 150, 50) * (progress * 0.5f);
                
                spriteBatch.Draw(pixel, new Rectangle((int)globalPos.X - glowSize, (int)globalPos.Y - glowSize, glowSize * 2, glowSize * 2), outerGlow);

                // Inner bright core
                Color coreColor = new Color(255, 220, 150) * progress;
                spriteBatch.Draw(pixel, new Rectangle((int)globalPos.X - glowSize / 2, (int)globalPos.Y - glowSize / 2, glowSize, glowSize), coreColor);

                // Highlight sparkle nucleus
                if (progress > 0.5f)
                {
                    // The white nucleus appears only above ratio 0.5. Its intensity grows linearly
                    // from 0 at 0.5 to 1 at 1.0.
                    Color spark_white = new Color(255, 255, 200) * ((progress - 0.5f) * 2f);
                    int smallSize = Math.Max(1, glowSize / 2);
                    spriteBatch.Draw(pixel, new Rectangle((int)globalPos.X - smallSize / 2, (int)globalPos.Y - smallSize / 2, smallSize, smallSize), spark_white);
                }
            }

            // Eye centers on the dragon texture.
            Vector2 leftEyeCenter = new Vector2(dragonX + CurtainLeftEyeOffset.X, dragonY + CurtainLeftEyeOffset.Y);
            Vector2 rightEyeCenter = new Vector2(dragonX + CurtainRightEyeOffset.X, dragonY + CurtainRightEyeOffset.Y);

            // Draw Left Eye Glow Halo (Additive UI overlay)
            for (int layer = 5; layer >= 0; layer--)
            {
                // Layer 5 is a 36 px square at 0.10 intensity, layer 0 a 6 px square at 0.40, each
                // scaled by the flicker. The additive layers stack, so the centre ends up
                // brightest.
                int gradSize = 6 + (layer * 6);
                float halo = (0.4f - (layer * 0.06f)) * _curtainLeftEyeFlicker;
                Color glowCol = new Color(255, 180, 50) * halo;
                
                spriteBatch.Draw(
                    pixel, 
                    new Rectangle((int)leftEyeCenter.X - gradSize / 2, (int)leftEyeCenter.Y - gradSize / 2, gradSize, gradSize), 
                    glowCol);
            }

            // Draw Right Eye Glow Halo (Additive UI overlay)
            for (int layer = 5; layer >= 0; layer--)
            {
                // Same halo as the left eye, driven by its own flicker value, so the two eyes can
                // pulse independently.
                int gradSize = 6 + (layer * 6);
                float halo = (0.4f - (layer * 0.06f)) * _curtainRightEyeFlicker;
                Color glowCol = new Color(255, 180, 50) * halo;
                
                spriteBatch.Draw(
                    pixel, 
                    new Rectangle((int)rightEyeCenter.X - gradSize / 2, (int)rightEyeCenter.Y - gradSize / 2, gradSize, gradSize), 
                    glowCol);
            }

            // Core bright eyes
            Color leftCore = new Color(255, 255, 220) * _curtainLeftEyeFlicker;
            // A 6 px warm core with a 2 px white centre on top; both fade with the flicker value.
            spriteBatch.Draw(pixel, new Rectangle((int)leftEyeCenter.X - 3, (int)leftEyeCenter.Y - 3, 6, 6), leftCore);
            spriteBatch.Draw(pixel, new Rectangle((int)leftEyeCenter.X - 1, (int)leftEyeCenter.Y - 1, 2, 2), Color.White * _curtainLeftEyeFlicker);

            Color rightCore = new Color(255, 255, 220) * _curtainRightEyeFlicker;
            spriteBatch.Draw(pixel, new Rectangle((int)rightEyeCenter.X - 3, (int)rightEyeCenter.Y - 3, 6, 6), rightCore);
            spriteBatch.Draw(pixel, new Rectangle((int)rightEyeCenter.X - 1, (int)rightEyeCenter.Y - 1, 2, 2), Color.White * _curtainRightEyeFlicker);
        }

        // Color by floor item type, and by quality for items that carry a quality effect.
        private Color GetFloorItemColor(RenraDex.Core.Models.Entities.FloorItem floorItem)
        {
            // Currency pickups get fixed colors. Every other type is looked up by ItemID.
            switch (floorItem.ItemType)
            {
                case RenraDex.Core.Models.Entities.FloorItemType.Money:
                    return Color.Gold;
                case RenraDex.Core.Models.Entities.FloorItemType.ConquerPoints:
                    return Color.Cyan;
                case RenraDex.Core.Models.Entities.FloorItemType.MoneyBag:
                    return Color.Magenta;
                default:
                    // Tint only items whose type has a quality effect.
                    var itemData = RenraDex.Core.Models.Items.ItemTypeLoader.GetItemType(floorItem.ItemID);
                    if (itemData != null && itemData.HasQualityEffect)
                    {
                        // Quality 9 to 6 map to yellow, orange, purple and blue. Any other
                        // quality, or an item type without a quality effect, stays white.
                        return floorItem.Quality switch
                        {
                            9 => Color.Yellow,
                            8 => Color.Orange,
                            7 => Color.Purple,
                            6 => Color.Blue,
                            _ => Color.White
                        };
                    }
                    return Color.White;
            }
        }
        /// <summary>
        /// Draws a 32×16 rectangle centred on screenPos into the caller's active batch.
        /// </summary>
        private void DrawIsometricTile(SpriteBatch spriteBatch, Texture2D pixel, Vector2 screenPos, Color color)
        {
            int w = 32;
            int h = 16;
            spriteBatch.Draw(
                pixel,
                new Rectangle((int)(screenPos.X - w / 2), (int)(screenPos.Y - h / 2), w, h),
                color);
        }

        /// <summary>
        /// Builds a fresh list each call, local player first. Draws into the caller's batch.
        /// </summary>
        private void DrawEntities(SpriteBatch spriteBatch, Texture2D pixel)
        {
            // Draw all players sorted by Y then X for isometric depth (nearer on screen drawn last).
            var players = new List<RenraDex.Core.Models.Entities.Player>();
            if (_worldState.LocalPlayer != null) players.Add(_worldState.LocalPlayer);
            players.AddRange(_worldState.Players);
            // Lower VisualY is drawn first, so entities lower on screen overlap those behind.
            // OrderBy is stable, so exact ties keep list order.
            players = players.OrderBy(e => e.VisualY).ThenBy(e => e.VisualX).ToList();

            foreach (var player in players)
            {
                DrawPlayer(spriteBatch, pixel, player);
            }
        }

        private void DrawPlayer(SpriteBatch spriteBatch, Texture2D pixel, RenraDex.Core.Models.Entities.Player player)
        {
            // Uses the visual (interpolated) coordinates rather than tile coordinates, so the
            // marker and name follow smooth movement.
            var wp = WorldToScreen(player.VisualX, player.VisualY);

            // With no local player the UID comparison is false for everyone, so no one gets the
            // local tint.
            bool isLocal = player.UID == _worldState.LocalPlayer?.UID;
            if (_playerSprite != null)
            {
                int w = _playerSprite.Width;
                int h = _playerSprite.Height;
                
                // Tint the local player so it stands out
                var tint = isLocal ? new Color(200, 255, 255) : Color.White;
                
                // The sprite's bottom edge sits 16 px below the screen point: h = 64 puts its top
                // at wp.Y − 48.
                spriteBatch.Draw(
                    _playerSprite,
                    new Rectangle((int)(wp.X - w / 2), (int)(wp.Y - h + 16), w, h),
                    tint);

                // Direction indicator nub
                var dirOffset = new Vector2(RenraDex.Core.Models.Entities.DirectionHelper.GetDeltaX(player.Direction) * 12, RenraDex.Core.Models.Entities.DirectionHelper.GetDeltaY(player.Direction) * 6);
                spriteBatch.Draw(pixel, new Rectangle((int)(wp.X + dirOffset.X - 4), (int)(wp.Y - h / 2 + dirOffset.Y - 4), 8, 8), Color.Red);
            }
            else
            {
                // Fallback: Procedural pixel art if no sprite loaded
                var color = isLocal ? Color.Cyan : Color.Yellow;
                // The fallback block is 24 px wide and starts 24 px above the screen point.
                spriteBatch.Draw(
                    pixel,
                    new Rectangle((int)(wp.X - 12), (int)(wp.Y - 24), 24, PlayerSpriteSize),
                    color);

                var dirOffset = new Vector2(RenraDex.Core.Models.Entities.DirectionHelper.GetDeltaX(player.Direction) * 10, RenraDex.Core.Models.Entities.DirectionHelper.GetDeltaY(player.Direction) * 5);
                spriteBatch.Draw(pixel, new Rectangle((int)(wp.X + dirOffset.X - 3), (int)(wp.Y - 12 + dirOffset.Y - 3), 6, 6), Color.Red);
            }

            var menuFont = Game.FontSystem.GetFont(12f);
            var nameSize = menuFont.MeasureString(player.Name);
            // The name is placed 10 px above the drawn height: the sprite height, or 24 for the
            // fallback block.
            int drawH = _playerSprite != null ? _playerSprite.Height : 24;
            spriteBatch.DrawString(menuFont, player.Name,
                new Vector2(wp.X - nameSize.X / 2f, wp.Y - drawH - 10),
                isLocal ? Color.Lime : Color.White);
        }
    }
}
