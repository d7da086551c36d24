/*
 * Draws a hover tooltip for a civilian entity near the mouse cursor. Draw first asks
 * BuildTooltipLines for the coloured detail rows, measures the name and every row to size a box,
 * and clamps that box inside the screen. It then paints the background, border, separator, name
 * and rows in that order. Which rows appear, and their colours, depend on whether the civilian has
 * no master, belongs to the local player, or belongs to someone else.
 */
using RenraDex.Core.Models.Entities;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

public static class CivilianTooltip
{
    private const int Padding = 10;
    private const int LineSpacing = 4;
    private const int BorderWidth = 2;
    private const int MouseOffsetX = 16;
    private const int MouseOffsetY = 16;
    
    private static readonly Color DefaultBorder = new Color(218, 165, 60);
    private static readonly Color DefaultSeparator = new Color(140, 105, 40);

    public static void Draw(
        SpriteBatch spriteBatch,
        Texture2D pixel,
        FontSystem fontSystem,
        Player civilian,
        int mouseX,
        int mouseY,
        int screenWidth,
        int screenHeight,
        uint localPlayerUID,
        Color? borderColor = null,
        Color? separatorColor = null)
    {
        if (civilian == null || !civilian.IsCivilian) return;

        // The name uses an 18px font from the global Cinzel font system, while the rows use 14px
        // from the font system passed in, so the two are measured separately.
        var font = Game1.Instance.CinzelFontSystem.GetFont(18);
        var smallFont = fontSystem.GetFont(14);

        var lines = BuildTooltipLines(civilian, localPlayerUID, smallFont);
        int tooltipWidth = 0;
        // Starts at 20 rather than 0; together with the trailing Padding added below, this leaves
        // room above the name and below the last row.
        int tooltipHeight = 20;

        var nameSize = font.MeasureString(civilian.Name);
        tooltipWidth = System.Math.Max(tooltipWidth, (int)nameSize.X);
        tooltipHeight += (int)nameSize.Y + 8;

        foreach (var line in lines)
        {
            var size = smallFont.MeasureString(line.Text);
            tooltipWidth = System.Math.Max(tooltipWidth, (int)size.X);
            tooltipHeight += (int)size.Y + LineSpacing;
        }

        tooltipWidth += Padding * 2;
        tooltipHeight += Padding;

        int x = mouseX + MouseOffsetX;
        int y = mouseY + MouseOffsetY;

        // The box is pushed left or up when it would cross the far edge. The later near-edge
        // clamps run last, so a tooltip larger than the screen is pinned to the top-left Padding
        // corner instead.
        if (x + tooltipWidth > screenWidth - Padding)
            x = screenWidth - tooltipWidth - Padding;
        if (y + tooltipHeight > screenHeight - Padding)
            y = screenHeight - tooltipHeight - Padding;
        if (x < Padding) x = Padding;
        if (y < Padding) y = Padding;

        var bgRect = new Rectangle(x, y, tooltipWidth, tooltipHeight);
        var bgColor = new Color(20, 20, 30, 220);
        spriteBatch.Draw(pixel, bgRect, bgColor);

        var border = borderColor ?? DefaultBorder;
        DrawBorder(spriteBatch, pixel, x, y, tooltipWidth, tooltipHeight, border, BorderWidth);

        // The separator sits just under the name row, 8px below the name's measured height, offset
        // by the top Padding.
        int contentY = (int)nameSize.Y + 8 + Padding;
        var sep = separatorColor ?? DefaultSeparator;
        spriteBatch.Draw(pixel, new Rectangle(x + Padding, y + contentY, tooltipWidth - Padding * 2, 1), sep);

        int lineY = y + Padding;
        
        // Green marks a civilian owned by the local player; every other civilian, with a master or
        // without, gets the gold colour.
        var nameColor = civilian.CivilianMasterUID == localPlayerUID 
            ? new Color(100, 255, 100)
            : new Color(255, 220, 100);
        
        font.DrawText(spriteBatch, civilian.Name, new Vector2(x + Padding, lineY), nameColor);
        // This step adds LineSpacing on top of the 8px used when sizing, so the rows sit 4px lower
        // than the height calculation allowed for.
        lineY += (int)nameSize.Y + 8 + LineSpacing;

        foreach (var line in lines)
        {
            smallFont.DrawText(spriteBatch, line.Text, new Vector2(x + Padding, lineY), line.Color);
            // Each row is measured again here, matching the earlier sizing pass row by row.
            lineY += (int)smallFont.MeasureString(line.Text).Y + LineSpacing;
        }
    }

    private static System.Collections.Generic.List<(string Text, Color Color)> BuildTooltipLines(
        Player civilian,
        uint localPlayerUID,
        SpriteFontBase font)
    {
        var lines = new System.Collections.Generic.List<(string Text, Color Color)>();

        lines.Add(($"Level: {civilian.Level}", Color.White));

        if (civilian.CivilianAttackPower > 0)
        {
            lines.Add(($"Attack: {civilian.CivilianAttackPower}", new Color(255, 180, 100)));
        }
        else
        {
            // When no attack value is set, it is estimated from level and shown with a tilde, for
            // example level 3 gives 3*10+50 = ~80.
            int estimatedAttack = civilian.Level * 10 + 50;
            lines.Add(($"Attack: ~{estimatedAttack}", new Color(200, 180, 100)));
        }

        // A master UID of 0 means unowned. It is checked before comparing with the local UID, so
        // it always reads "None".
        if (civilian.CivilianMasterUID == 0)
        {
            lines.Add(($"Master: None", new Color(150, 150, 150)));
        }
        else if (civilian.CivilianMasterUID == localPlayerUID)
        {
            lines.Add(($"Master: You", new Color(100, 255, 100)));
        }
        else
        {
            lines.Add(($"Master: Another Player", new Color(255, 150, 150)));
        }

        // Hire cost is shown only for unowned civilians. It falls back to Level*500 when no cost
        // is set, so level 4 shows 2,000 gold through the N0 thousands grouping.
        if (civilian.CivilianMasterUID == 0)
        {
            uint estimatedCost;
            if (civilian.CivilianHireCost > 0)
            {
                estimatedCost = civilian.CivilianHireCost;
            }
            else
            {
                estimatedCost = (uint)(civilian.Level * 500);
            }
            
            lines.Add(($"Hire Cost: {estimatedCost:N0} gold", new Color(255, 215, 0)));
        }

        // Affinity and status are only shown to the owning player. Affinity at or above 100 is
        // labelled Loyal.
        if (civilian.CivilianMasterUID == localPlayerUID)
        {
            var affinityColor = civilian.CivilianAffinity >= 100 
                ? new Color(100, 255, 100)
                : new Color(200, 200, 255);
            
            var affinityText = civilian.CivilianAffinity >= 100
                ? $"Affinity: {civilian.CivilianAffinity}/100 (Loyal)"
                : $"Affinity: {civilian.CivilianAffinity}/100";
            
            lines.Add((affinityText, affinityColor));

            var statusParts = new System.Collections.Generic.List<string>();
            if (civilian.CivilianIsFollowing) statusParts.Add("Following");
            if (civilian.CivilianIsHunting) statusParts.Add("Hunting");
            if (civilian.CivilianIsLooting) statusParts.Add("Looting");

            // The status row is omitted entirely when none of the three flags is set.
            if (statusParts.Count > 0)
            {
                lines.Add(($"Status: " + string.Join(", ", statusParts), new Color(150, 200, 255)));
            }
        }

        if (civilian.CivilianMasterUID == 0)
        {
            // An empty transparent row acts as a spacer before the action hint and still adds
            // LineSpacing to the height. Civilians owned by another player get no hint.
            lines.Add(("", Color.Transparent));
            lines.Add(($"Right-click to hire", new Color(150, 150, 150)));
        }
        else if (civilian.CivilianMasterUID == localPlayerUID)
        {
            lines.Add(("", Color.Transparent));
            lines.Add(($"Shift+right-click for options", new Color(150, 150, 150)));
        }

        return lines;
    }

    /// <summary>
    /// Draws four strips inside the given rectangle, top, bottom, left and right, so the border
    /// never extends past the box and the corners are painted twice.
    /// </summary>
    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
        spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
    }
}
