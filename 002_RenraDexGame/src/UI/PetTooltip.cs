/*
 * Draws a hovered pet's tooltip beside the cursor. Lines builds the coloured rows shown under the
 * pet's name, and Draw measures the name and those rows to size a box. Draw then clamps the box
 * onto the screen and paints the fill, a 2-pixel border, the name and the rows.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Models.Entities;

namespace RenraDex.Game.UI;

/// <summary>
/// Tooltip of a hovered pet (a civilian shown in a transformation): its name, level, health and
/// whose it is, next to the cursor and kept inside the screen.
/// </summary>
public static class PetTooltip
{
    private const int Padding = 10;
    private const int LineSpacing = 4;
    private const int MouseOffset = 16;

    /// <summary>Draws the tooltip of pet; ownerName names another player's owner.</summary>
    public static void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, Player pet,
        int mouseX, int mouseY, int screenWidth, int screenHeight, uint localPlayerUID, string? ownerName = null)
    {
        // A null pet draws nothing rather than failing.
        if (pet == null) return;
        var nameFont = fontSystem.GetFont(17);
        var font = fontSystem.GetFont(14);
        var lines = Lines(pet, localPlayerUID, ownerName);

        var nameSize = nameFont.MeasureString(pet.Name);
        float width = nameSize.X, height = nameSize.Y + 8;
        foreach (var line in lines)
        {
            var size = font.MeasureString(line.Text);
            width = Math.Max(width, size.X);
            height += size.Y + LineSpacing;
        }
        // The box is the widest text plus padding on both sides; its height is the name, an
        // 8-pixel gap and each row with its spacing.
        int w = (int)width + Padding * 2, h = (int)height + Padding * 2;
        // The clamp keeps the box on screen: with screenWidth 800, w 200 and mouseX 700, x goes
        // from 716 to 590. Math.Max keeps the upper bound at least Padding when the box is wider
        // than the screen, so Math.Clamp never gets a maximum below its minimum.
        int x = Math.Clamp(mouseX + MouseOffset, Padding, Math.Max(Padding, screenWidth - w - Padding));
        int y = Math.Clamp(mouseY + MouseOffset, Padding, Math.Max(Padding, screenHeight - h - Padding));

        var border = new Color(120, 190, 130);
        spriteBatch.Draw(pixel, new Rectangle(x, y, w, h), new Color(18, 24, 20, 230));
        spriteBatch.Draw(pixel, new Rectangle(x, y, w, 2), border);
        spriteBatch.Draw(pixel, new Rectangle(x, y + h - 2, w, 2), border);
        spriteBatch.Draw(pixel, new Rectangle(x, y, 2, h), border);
        spriteBatch.Draw(pixel, new Rectangle(x + w - 2, y, 2, h), border);

        float ty = y + Padding;
        nameFont.DrawText(spriteBatch, pet.Name, new Vector2(x + Padding, ty), new Color(200, 255, 190));
        // Advances by the same name height plus 8 used when sizing, so the rows land inside the
        // box.
        ty += nameSize.Y + 8;
        foreach (var line in lines)
        {
            font.DrawText(spriteBatch, line.Text, new Vector2(x + Padding, ty), line.Color);
            ty += font.MeasureString(line.Text).Y + LineSpacing;
        }
    }

    /// <summary>The lines under the name.</summary>
    internal static List<(string Text, Color Color)> Lines(Player pet, uint localPlayerUID, string? ownerName)
    {
        var lines = new List<(string, Color)> { ($"Pet  ·  Level {pet.Level}", new Color(210, 210, 200)) };
        if (pet.MaxHitPoints > 0)
            lines.Add(($"HP {pet.HitPoints}/{pet.MaxHitPoints}", new Color(150, 220, 150)));
        // The nonzero check stops a pet with no master from matching a local UID of 0. Only when
        // the local player is not the master is the owner row shown, and only if a name was given.
        if (pet.CivilianMasterUID != 0 && pet.CivilianMasterUID == localPlayerUID)
            lines.Add((pet.CivilianIsFollowing ? "Yours  ·  following" : "Yours", new Color(255, 215, 100)));
        else if (!string.IsNullOrEmpty(ownerName))
            lines.Add(($"Owner: {ownerName}", new Color(200, 200, 200)));
        return lines;
    }
}
