/*
 * Draws a hover tooltip for a companion NPC into the caller's already-begun SpriteBatch,
 * stretching the given texture into filled rectangles for the background, border and separator.
 * Draw first picks the content: the full status list from BuildTooltipLines when the local player
 * is the companion's master, otherwise a single master line. It then measures the header and every
 * line to size the box, moves the box to stay on screen, and draws it. The class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using RenraDex.Core.Models.Entities;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Shows tooltips for hovering over companion/civilian NPCs.
    /// Displays role, emotional state, affinity, and commands.
    /// Also shows a lighter tooltip for other players' companions.
    /// </summary>
    public static class CompanionTooltip
    {
        /// <summary>
        /// Inner margin of the box, and also the minimum gap kept between the box and each screen
        /// edge.
        /// </summary>
        private const int Padding = 10;
        private const int LineSpacing = 4;
        private const int BorderWidth = 2;
        private const int MouseOffsetX = 16;
        private const int MouseOffsetY = 16;

        /// <summary>
        /// Does nothing when the hovered player is null or not a companion; a local UID of 0 always
        /// gets the reduced tooltip.
        /// </summary>
        public static void Draw(
            SpriteBatch spriteBatch,
            Texture2D pixel,
            FontSystem fontSystem,
            Player companion,
            int mouseX,
            int mouseY,
            int screenWidth,
            int screenHeight,
            uint localPlayerUID,
            string? masterName = null)
        {
            if (companion == null || !companion.IsCompanion)
                return;

            // Use Cinzel font for headers
            var headerFont = Game1.Instance.CinzelFontSystem.GetFont(18);
            // Body lines use size 14 from the caller's font system, while the name uses size 18
            // from the game's Cinzel font system.
            var font = fontSystem.GetFont(14);

            // Build tooltip content (different for own companion vs other players)
            var lines = companion.CivilianMasterUID == localPlayerUID && localPlayerUID != 0
                ? BuildTooltipLines(companion, localPlayerUID, font)
                : BuildOtherPlayerLines(masterName);

            // Calculate tooltip size
            int maxWidth = 0;
            // Height starts at 20 and gets Padding added again later, so a name 20 high plus two
            // 16-high lines gives 20 + 28 + 40 + 10 = 98.
            int totalHeight = 20; // Account for padding

            // Header height (name only)
            var nameSize = headerFont.MeasureString(companion.Name);
            maxWidth = Math.Max(maxWidth, (int)nameSize.X);
            // The extra 8 reserves the gap where the separator line is drawn under the name.
            totalHeight += (int)nameSize.Y + 8; // Name + separator

            // Content lines height
            foreach (var line in lines)
            {
                var size = font.MeasureString(line.Text);
                maxWidth = Math.Max(maxWidth, (int)size.X);
                // Each line adds its own height plus LineSpacing, the same step the drawing loop
                // below advances by.
                totalHeight += (int)size.Y + LineSpacing;
            }

            // Add more padding
            maxWidth += 20;
            // Width gets 20 (both side margins) and height gets one more Padding for the bottom
            // margin.
            totalHeight += Padding;

            // Position tooltip at mouse with offset (to the right and below)
            int tooltipX = mouseX + MouseOffsetX;
            int tooltipY = mouseY + MouseOffsetY;

            // Keep on screen
            if (tooltipX + maxWidth > screenWidth - Padding)
                tooltipX = screenWidth - maxWidth - Padding;
            // Example: screen width 800, box width 200, mouse at 700 gives 716, which overflows
            // 790, so the box moves to 800 - 200 - 10 = 590.
            if (tooltipY + totalHeight > screenHeight - Padding)
                tooltipY = screenHeight - totalHeight - Padding;
            // These run after the right/bottom checks, so a box larger than the screen keeps its
            // top-left corner visible and overflows right or down.
            if (tooltipX < Padding) tooltipX = Padding;
            if (tooltipY < Padding) tooltipY = Padding;

            // Background
            var bgColor = new Color(25, 20, 30, 230);
            // Alpha 230 keeps the background slightly see-through.
            spriteBatch.Draw(pixel, new Rectangle(tooltipX, tooltipY, maxWidth, totalHeight), bgColor);

            // Border (purple/magenta theme for companions)
            var borderColor = new Color(170, 110, 220);
            // The border is drawn inside the background rectangle, so it does not change the
            // measured size.
            DrawBorder(spriteBatch, pixel, tooltipX, tooltipY, maxWidth, totalHeight, borderColor, BorderWidth);

            // Separator line under name
            int separatorY = (int)nameSize.Y + 8 + Padding;
            // Sits at top padding + name height + 8, matching the 8 reserved during sizing, and is
            // inset 10 pixels on each side.
            spriteBatch.Draw(pixel, new Rectangle(
                tooltipX + Padding,
                tooltipY + separatorY,
                maxWidth - 20,
                1), new Color(110, 70, 150));

            // Companion name with Cinzel font
            int currentY = tooltipY + Padding;
            var nameColor = new Color(255, 215, 100);
            headerFont.DrawText(spriteBatch, companion.Name, new Vector2(tooltipX + Padding, currentY), nameColor);
            currentY += (int)nameSize.Y + 8 + 4;

            // Content lines
            foreach (var line in lines)
            {
                font.DrawText(spriteBatch, line.Text, new Vector2(tooltipX + Padding, currentY), line.Color);
                // Measures again and adds 4, equal to LineSpacing, so drawn rows match the
                // computed height.
                currentY += (int)font.MeasureString(line.Text).Y + 4;
            }
        }

        /// <summary>
        /// Build a limited tooltip for other players' companions (name and master only).
        /// </summary>
        private static List<(string Text, Color Color)> BuildOtherPlayerLines(string? masterName)
        {
            var lines = new List<(string Text, Color Color)>();
            // Null and empty names both fall back to the generic label.
            var name = string.IsNullOrEmpty(masterName) ? "Another Player" : masterName;
            lines.Add(($"Master: {name}", new Color(255, 150, 150)));
            return lines;
        }

        /// <summary>
        /// Returns rows in fixed order: bond, mood, optional affinity, commands, behavior state, a
        /// blank row and the options hint.
        /// </summary>
        private static List<(string Text, Color Color)> BuildTooltipLines(Player companion, uint localPlayerUID, FontStashSharp.SpriteFontBase font)
        {
            var lines = new List<(string Text, Color Color)>();

            // NOTE: Companion name is already drawn with Cinzel font in Draw() method, so not duplicating here

            // Role (colored based on type)
            var role = companion.CompanionRole ?? "Companion";
            // Missing role or mood becomes "Companion" or "Content" before color lookup.
            var roleColor = GetRoleColor(role);
            lines.Add(($"Bond: {role}", roleColor));

            // Emotional state
            var emotion = companion.CompanionEmotionalState ?? "Content";
            var emotionColor = GetEmotionColor(emotion);
            lines.Add(($"Mood: {emotion}", emotionColor));

            // Affinity
            if (companion.CivilianAffinity > 0 || companion.CivilianStateLoaded)
            {
                // Turns green at 100 or more; the value is printed as-is over 100 without
                // clamping.
                var affinityColor = companion.CivilianAffinity >= 100
                    ? new Color(100, 255, 100)
                    : new Color(200, 200, 255);
                lines.Add(($"Affinity: {companion.CivilianAffinity}/100", affinityColor));
            }

            // Current commands
            var commands = new List<string>();
            // Flags are independent, so several can show together, for example "Commands:
            // Following, Hunting".
            if (companion.CivilianIsFollowing) commands.Add("Following");
            if (companion.CivilianIsHunting) commands.Add("Hunting");
            if (companion.CivilianIsLooting) commands.Add("Looting");
            if (companion.CivilianIsButchering) commands.Add("Butchering");

            if (commands.Count > 0)
            {
                lines.Add(($"Commands: {string.Join(", ", commands)}", new Color(150, 200, 255)));
            }
            else
            {
                lines.Add(("Commands: Idle", new Color(150, 150, 150)));
            }

            // Behavior state
            var behaviorState = companion.CompanionBehaviorState switch
            {
                0 => "Idle",
                1 => "Following",
                2 => "Attacking",
                3 => "Defending",
                4 => "Supporting",
                5 => "Scavenging",
                _ => "Unknown"
            };
            // Only states 2, 3 and 4 get their own color; every other value, including unknown
            // ones, is gray.
            var stateColor = companion.CompanionBehaviorState switch
            {
                2 => new Color(255, 100, 80),   // Red - attacking
                3 => new Color(100, 150, 255),  // Blue - defending
                4 => new Color(100, 230, 120),  // Green - supporting
                _ => new Color(180, 180, 180)   // Gray - other
            };
            lines.Add(($"State: {behaviorState}", stateColor));

            // Separator and hint
            lines.Add(("", Color.Transparent)); // Blank line
            // The blank transparent row before this still adds LineSpacing to the height, giving a
            // visual gap.
            lines.Add(("Shift+right-click for options", new Color(180, 160, 120)));

            return lines;
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any unlisted role string is drawn light gray.
        /// </summary>
        private static Color GetRoleColor(string role)
        {
            return role switch
            {
                "Follower" => new Color(180, 180, 200),
                "Companion" => new Color(100, 200, 255),
                "Friend" => new Color(100, 255, 180),
                "Best Friend" => new Color(180, 255, 100),
                "Partner" => new Color(255, 180, 220),
                "Soulmate" => new Color(255, 150, 150),
                _ => new Color(200, 200, 200)
            };
        }

        /// <summary>
        /// Same exact matching as the role colors, with light gray for unlisted moods.
        /// </summary>
        private static Color GetEmotionColor(string emotion)
        {
            return emotion switch
            {
                "Content" => new Color(200, 220, 200),
                "Happy" => new Color(255, 255, 150),
                "Excited" => new Color(255, 200, 100),
                "Worried" => new Color(200, 180, 255),
                "Sad" => new Color(150, 150, 220),
                "Determined" => new Color(255, 180, 150),
                "Curious" => new Color(180, 220, 255),
                _ => new Color(200, 200, 200)
            };
        }

        /// <summary>
        /// Four strips lie inside the given bounds; the corners are covered twice.
        /// </summary>
        private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
        {
            // Top
            spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
            // Bottom
            spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
            // Left
            spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
            // Right
            spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
        }
    }
}
