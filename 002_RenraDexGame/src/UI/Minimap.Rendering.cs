/*
 * Draws the HUD minimap each frame on top of the caller's sprite batch. Draw ends the caller's
 * batch and recomputes layout when the screen width changes. With its own SpriteBatch it then
 * draws a frame, the zoomed crop from GetSourceRect, player and campfire markers, a bevelled
 * border and a coordinates caption. It then calls the button and companion helpers and reopens the
 * caller's batch with a parameterless Begin. Markers pass through EntityToMinimapRt into
 * render-target pixels, are placed relative to the crop, and are scaled into the display rectangle
 * that UpdateLayout also gives HandleInput for hit tests.
 */
using System;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    public partial class Minimap
    {
        /// <summary>
        /// Draw the minimap to the screen
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, int screenWidth, SpriteFontBase? font = null)
        {
            // Before GenerateFromMap or after Clear there is no target, so nothing is drawn and
            // the caller's batch is left open because End has not run yet.
            if (!IsVisible || _minimapRenderTarget == null || _pixel == null || _minimapSpriteBatch == null)
                return;

            // Update layout if screen width changed
            if (screenWidth != _lastScreenWidth)
            {
                // This also catches the forced relayout after the palace image sets
                // _lastScreenWidth to 0.
                UpdateLayout(screenWidth);
            }

            // End the caller's batch; the minimap draws with its own SpriteBatch
            // and restores the caller's batch at the end.
            spriteBatch.End();

            // 1. Calculate display dimensions (fixed, top right)
            var (dw, dh) = GetDisplayDimensions();
            // The size depends only on _aspectRatio, so an aspect of 0.5 gives 75×150, and neither
            // side goes below 50.
            int mmWidth = dw;
            int mmHeight = dh;

            // The position comes from UpdateLayout, including any offset from dragging the
            // surface.
            int mmX = _minimapDisplayRect.X;
            int mmY = _minimapDisplayRect.Y;

            _minimapSpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp
            );

            // Draw dark background border
            var bgColor = new Color(40, 40, 50);
            // The frame reaches 2 px past each side of the map, so it shows as a dark margin
            // around it.
            _minimapSpriteBatch.Draw(_pixel,
                new Rectangle(mmX - 2, mmY - 2, mmWidth + 4, mmHeight + 4),
                bgColor);

            // Computed once so the map crop, the markers and the companion projection all share
            // one rectangle.
            var sourceRect = GetSourceRect();

            // Draw the cropped portion of minimap with solid opaque map backdrop.
            _minimapSpriteBatch.End();
            // Opaque blending ignores the target's alpha, so transparent areas of the render
            // target show their stored colour instead of the scene behind.
            _minimapSpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.Opaque,
                SamplerState.PointClamp
            );

            // The crop is stretched into the display; at zoom 2, a 512×256 target gives a 256×128
            // crop drawn at 150×75.
            _minimapSpriteBatch.Draw(
                _minimapRenderTarget,
                new Rectangle(mmX, mmY, mmWidth, mmHeight),
                sourceRect,
                Color.White
            );

            _minimapSpriteBatch.End();
            // Alpha blending returns for the markers, which use translucent colours.
            _minimapSpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp
            );

            // Draw player position marker
            if (_mapWidth > 0 && _mapHeight > 0)
            {
                // Guarded by the map size because Clear zeroes it.
                var (markerRtX, markerRtY) = EntityToMinimapRt(_playerX, _playerY);

                // Calculate marker position relative to source rectangle
                float markerRelX = (markerRtX - sourceRect.X) / sourceRect.Width;
                // Example: crop X 100, width 256 and marker X 228 give relX 0.5, so on a 150-wide
                // display the marker sits at mmX + 75.
                float markerRelY = (markerRtY - sourceRect.Y) / sourceRect.Height;

                // Convert to display coordinates
                float markerX = mmX + markerRelX * mmWidth;
                float markerY = mmY + markerRelY * mmHeight;

                // Check if player is in visible area
                if (markerRelX >= 0 && markerRelX <= 1 && markerRelY >= 0 && markerRelY <= 1)
                {
                    // Draw player marker (bright X / cross)
                    markerX = Math.Clamp(markerX, mmX + 2, mmX + mmWidth - 2);
                    // Only the centre is pulled 2 px inside the edges; the cross itself can still
                    // overhang them.
                    markerY = Math.Clamp(markerY, mmY + 2, mmY + mmHeight - 2);

                    // X shape marker (blue)
                    DrawXMarker(_minimapSpriteBatch, (int)markerX, (int)markerY, PlayerMarkerSize, new Color(0, 150, 255));
                }

                // Draw campfire markers (orange flame icons).
                foreach (var (campX, campY) in _campfireMarkers)
                {
                    // Campfires use the same path as the player: map to render-target pixels, then
                    // test against the crop.
                    var (campRtX, campRtY) = EntityToMinimapRt(campX, campY);
                    float campRelX = (campRtX - sourceRect.X) / sourceRect.Width;
                    float campRelY = (campRtY - sourceRect.Y) / sourceRect.Height;

                    if (campRelX >= 0 && campRelX <= 1 && campRelY >= 0 && campRelY <= 1)
                    {
                        // Convert to display coordinates
                        float campX_screen = mmX + campRelX * mmWidth;
                        float campY_screen = mmY + campRelY * mmHeight;

                        // Clamp to visible area
                        campX_screen = Math.Clamp(campX_screen, mmX + 2, mmX + mmWidth - 2);
                        // Same 2 px inset as the player marker.
                        campY_screen = Math.Clamp(campY_screen, mmY + 2, mmY + mmHeight - 2);

                        // Draw campfire icon (orange flame)
                        int iconSize = 6;
                        // The icon is three nested squares on the point: an 8×8 translucent glow,
                        // a 6×6 orange body and a 3×3 yellow core.
                        int iconX = (int)campX_screen;
                        int iconY = (int)campY_screen;

                        // Outer glow (translucent orange)
                        _minimapSpriteBatch.Draw(
                            _pixel,
                            new Rectangle(iconX - iconSize / 2 - 1, iconY - iconSize / 2 - 1, iconSize + 2, iconSize + 2),
                            new Color(255, 100, 0, 100));

                        _minimapSpriteBatch.Draw(
                            _pixel,
                            new Rectangle(iconX - iconSize / 2, iconY - iconSize / 2, iconSize, iconSize),
                            new Color(255, 150, 50) // Orange flame
                        );

                        // Inner glow (bright yellow)
                        _minimapSpriteBatch.Draw(
                            _pixel,
                            new Rectangle(iconX - 1, iconY - 1, 3, 3),
                            new Color(255, 220, 100)
                        );
                    }
                }
            }

            // Draw minimap border
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(mmX, mmY, mmWidth, 1), new Color(80, 80, 100));
            // The top and left edges are light and the bottom and right are dark, which gives a
            // bevel.
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(mmX, mmY + mmHeight - 1, mmWidth, 1), new Color(30, 30, 40));
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(mmX, mmY, 1, mmHeight), new Color(80, 80, 100));
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(mmX + mmWidth - 1, mmY, 1, mmHeight), new Color(30, 30, 40));

            // Player coordinates caption
            if (font != null && _mapWidth > 0)
            {
                // Coordinates are truncated to whole numbers.
                string coords = $"{(int)_playerX}, {(int)_playerY}";
                var cs = font.MeasureString(coords);
                // The caption sits under the zoom button row, right-aligned.
                float tx = mmX + mmWidth - cs.X - 4f;
                // Zoom buttons start at mmY+mmHeight+3 and are 16 tall, so the caption starts 3 px
                // below them.
                float ty = mmY + mmHeight + ButtonSize + 6;
                // A dark copy offset by 1 px is drawn first as a shadow.
                _minimapSpriteBatch.DrawString(font, coords, new Vector2(tx + 1, ty + 1), new Color(0, 0, 0, 180));
                _minimapSpriteBatch.DrawString(font, coords, new Vector2(tx, ty), new Color(200, 200, 200));
            }

            // Draw zoom buttons
            DrawZoomButtons();
            // These are drawn after the map so they sit on top; companion markers come last and
            // overlay everything else.
            DrawMovementModeButton(font);
            DrawGmButton(font);
            DrawCompanionMarkers(sourceRect, font);

            _minimapSpriteBatch.End();

            // Restore caller frame
            spriteBatch.Begin();
        }

        /// <summary>
        /// Draw the GM tools button: a bordered box labelled "GM", shown only
        /// when the GM menu may be opened.
        /// </summary>
        private void DrawGmButton(SpriteFontBase? font)
        {
            if (!CanOpenGmMenu || _pixel == null || _minimapSpriteBatch == null) return;

            var rect = _gmButtonRect;
            // A gold fill with a body inset by 1 px leaves a 1 px border; hover state comes from
            // HandleInput.
            _minimapSpriteBatch.Draw(_pixel, rect, new Color(176, 142, 84));
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2), _gmHovered ? new Color(52, 78, 73) : new Color(24, 35, 40));
            if (font == null) return;
            var label = "GM";
            var size = font.MeasureString(label);
            _minimapSpriteBatch.DrawString(font, label, new Vector2(rect.Center.X - size.X / 2f, rect.Center.Y - size.Y / 2f), new Color(241, 215, 153));
        }

        /// <summary>
        /// Draws the walk/run toggle: a 2 px drop shadow, a bordered body, a 1 px highlight line
        /// and the current mode centred, plus a tooltip below naming what a click would switch to
        /// while hovered.
        /// </summary>
        private void DrawMovementModeButton(SpriteFontBase? font)
        {
            if (_pixel == null || _minimapSpriteBatch == null) return;

            var rect = _movementModeRect;
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(rect.X + 2, rect.Y + 2, rect.Width, rect.Height), new Color(0, 0, 0, 180));
            _minimapSpriteBatch.Draw(_pixel, rect, new Color(126, 96, 52));
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2),
                _movementModeHovered ? new Color(58, 46, 30) : new Color(29, 25, 20));
            _minimapSpriteBatch.Draw(_pixel, new Rectangle(rect.X + 2, rect.Y + 2, rect.Width - 4, 1), new Color(176, 142, 84));

            if (font == null) return;
            // Shows the current state; HandleInput flips IsRunning on click and raises
            // OnMovementModeChanged.
            string mode = IsRunning ? "RUN" : "WALK";
            var size = font.MeasureString(mode);
            _minimapSpriteBatch.DrawString(
                font,
                mode,
                new Vector2(rect.Center.X - size.X / 2f, rect.Center.Y - size.Y / 2f),
                new Color(241, 215, 153));

            if (_movementModeHovered)
            {
                string label = IsRunning ? "Click to walk" : "Click to run";
                var labelSize = font.MeasureString(label);
                // The tooltip is 12 px wider than its text, right-aligned to the button and kept
                // at x ≥ 4 so it cannot run off the left side.
                var tip = new Rectangle(Math.Max(4, rect.Right - (int)labelSize.X - 12), rect.Bottom + 5, (int)labelSize.X + 12, (int)labelSize.Y + 8);
                _minimapSpriteBatch.Draw(_pixel, tip, new Color(19, 18, 16));
                _minimapSpriteBatch.DrawString(font, label, new Vector2(tip.X + 6, tip.Y + 4), new Color(238, 224, 195));
            }
        }

        /// <summary>
        /// Draw zoom + and - buttons
        /// </summary>
        private void DrawZoomButtons()
        {
            if (_pixel == null || _minimapSpriteBatch == null) return;

            // Zoom out button (-)
            bool atMinZoom = _zoomLevel <= MinZoom;
            // A dimmed colour marks the limit; HandleInput also ignores clicks at MinZoom and
            // MaxZoom.
            var outColor = atMinZoom
                ? new Color(30, 30, 40, 180)
                : (_zoomOutHovered ? new Color(80, 80, 100, 220) : new Color(50, 50, 60, 200));
            _minimapSpriteBatch.Draw(_pixel, _zoomOutButtonRect, outColor);

            // Minus sign
            var minusColor = atMinZoom ? new Color(80, 80, 80) : Color.White;
            // A 10×2 bar starting 3 px in is centred in the 16 px button (3 + 10 + 3).
            int minusY = _zoomOutButtonRect.Y + ButtonSize / 2;
            _minimapSpriteBatch.Draw(_pixel,
                new Rectangle(_zoomOutButtonRect.X + 3, minusY, 10, 2),
                minusColor);

            // Zoom in button (+)
            bool atMaxZoom = _zoomLevel >= MaxZoom;
            var inColor = atMaxZoom
                ? new Color(30, 30, 40, 180)
                : (_zoomInHovered ? new Color(80, 80, 100, 220) : new Color(50, 50, 60, 200));
            _minimapSpriteBatch.Draw(_pixel, _zoomInButtonRect, inColor);

            // Plus sign (horizontal + vertical)
            var plusColor = atMaxZoom ? new Color(80, 80, 80) : Color.White;
            // The vertical bar starts at centerX − 1 so its 2 px width straddles the centre,
            // matching the horizontal bar.
            int centerX = _zoomInButtonRect.X + ButtonSize / 2;
            int centerY = _zoomInButtonRect.Y + ButtonSize / 2;
            _minimapSpriteBatch.Draw(_pixel,
                new Rectangle(_zoomInButtonRect.X + 3, centerY, 10, 2),
                plusColor);
            _minimapSpriteBatch.Draw(_pixel,
                new Rectangle(centerX - 1, _zoomInButtonRect.Y + 3, 2, 10),
                plusColor);
        }

        /// <summary>
        /// Draw an X marker at the specified position
        /// </summary>
        private void DrawXMarker(SpriteBatch spriteBatch, int centerX, int centerY, int size, Color color)
        {
            // Each diagonal is drawn first as 3×3 black squares and then as 1 px coloured pixels,
            // giving a 1 px outline; size 8 gives halfSize 4 and 9 pixels per diagonal.
            if (_pixel == null) return;

            // Draw diagonal lines to form X
            int halfSize = size / 2;

            // Draw shadow/outline for better visibility
            // Diagonal 1 (down-right)
            for (int i = -halfSize; i <= halfSize; i++)
            {
                spriteBatch.Draw(_pixel,
                    new Rectangle(centerX + i - 1, centerY + i - 1, 3, 3),
                    Color.Black);
            }
            // Actual stroke
            for (int i = -halfSize; i <= halfSize; i++)
            {
                spriteBatch.Draw(_pixel,
                    new Rectangle(centerX + i, centerY + i, 1, 1),
                    color);
            }

            // Diagonal 2 (down-left)
            for (int i = -halfSize; i <= halfSize; i++)
            {
                spriteBatch.Draw(_pixel,
                    new Rectangle(centerX - i - 1, centerY + i - 1, 3, 3),
                    Color.Black);
            }
            // Actual stroke
            for (int i = -halfSize; i <= halfSize; i++)
            {
                spriteBatch.Draw(_pixel,
                    new Rectangle(centerX - i, centerY + i, 1, 1),
                    color);
            }
        }

        /// <summary>
        /// Shows each companion from _companions, skipping any for which Project returns null. An
        /// AtEdge result draws a chevron along result.Angle; otherwise a diamond is drawn at the
        /// projected position.
        /// </summary>
        private void DrawCompanionMarkers(Rectangle source, SpriteFontBase? font)
        {
            if (_pixel == null || _minimapSpriteBatch == null || _mapWidth <= 0 || _mapHeight <= 0) return;
            // Draws a segment by stretching the 1 px texture: the angle comes from Atan2, the
            // origin (0, .5) centres the thickness on the line, and the scale is (length, width).
            void Line(Vector2 x, Vector2 y, Color tint, float width)
            {
                var delta = y - x;
                _minimapSpriteBatch.Draw(_pixel, x, null, tint, MathF.Atan2(delta.Y, delta.X), new Vector2(0f, .5f), new Vector2(delta.Length(), width), SpriteEffects.None, 0f);
            }

            var owner = EntityToMinimapRt(_playerX, _playerY);
            foreach (var marker in _companions.Markers)
            {
                var rt = EntityToMinimapRt(marker.Position.X, marker.Position.Y);
                var projected = CompanionMinimapState.Project(new Vector2(rt.X, rt.Y), new Vector2(owner.X, owner.Y), source, _minimapDisplayRect);
                if (projected is not { } result) continue;
                var position = result.Position;
                var tint = new Color(80, 245, 200);
                if (result.AtEdge)
                {
                    // axis is the unit direction of the angle and side is perpendicular to it; the
                    // tip is 4 px ahead and the two back corners are 3 px behind and 4 px to
                    // either side.
                    var axis = new Vector2(MathF.Cos(result.Angle), MathF.Sin(result.Angle));
                    var side = new Vector2(-axis.Y, axis.X);
                    var head = position + axis * 4f;
                    var left = position - axis * 3f + side * 4f;
                    var right = position - axis * 3f - side * 4f;
                    // Black 4 px strokes go down first so the 2 px tinted strokes over them get an
                    // outline.
                    Line(left, head, Color.Black, 4f);
                    Line(right, head, Color.Black, 4f);
                    Line(left, head, tint, 2f);
                    Line(right, head, tint, 2f);
                }
                else
                {
                    // The diamond has corners 6 px from the centre.
                    var top = position + new Vector2(0f, -6f);
                    var right = position + new Vector2(6f, 0f);
                    var bottom = position + new Vector2(0f, 6f);
                    var left = position + new Vector2(-6f, 0f);
                    Line(top, right, Color.Black, 4f);
                    Line(right, bottom, Color.Black, 4f);
                    Line(bottom, left, Color.Black, 4f);
                    Line(left, top, Color.Black, 4f);
                    Line(top, right, tint, 2f);
                    Line(right, bottom, tint, 2f);
                    Line(bottom, left, tint, 2f);
                    Line(left, top, tint, 2f);
                }

                var mouse = Mouse.GetState();
                // The label appears when the cursor is within 10 px, since 100 is 10 squared.
                if (font != null && Vector2.DistanceSquared(new Vector2(mouse.X, mouse.Y), position) <= 100f)
                {
                    var label = $"{marker.Name} ({(int)marker.Position.X}, {(int)marker.Position.Y})";
                    var size = font.MeasureString(label);
                    // Placed ButtonSize + 23 px below the display, which is under the coordinates
                    // caption, right-aligned and kept at x ≥ 2.
                    var at = new Vector2(Math.Max(2f, _minimapDisplayRect.Right - size.X), _minimapDisplayRect.Bottom + ButtonSize + 23);
                    _minimapSpriteBatch.DrawString(font, label, at + Vector2.One, Color.Black);
                    _minimapSpriteBatch.DrawString(font, label, at, tint);
                }
            }
        }
    }
}
