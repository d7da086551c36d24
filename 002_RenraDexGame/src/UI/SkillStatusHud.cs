using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.UI;

/// <summary>
/// The local player's active statuses as a small list under the minimap: invisibility,
/// counter-kill, flight and each skill status with its time left, in the rows and layout of
/// <see cref="ModernStatusPresentation"/>. Nothing is drawn when no status is active.
/// </summary>
public static class SkillStatusHud
{
    private const int DesiredWidth = 232;

    /// <summary>Draws the list with its top-left at anchor.</summary>
    public static void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, Theme? theme, Player? player, Vector2 anchor)
    {
        if (player == null || fontSystem == null) return;
        var rows = ModernStatusPresentation.BuildStatusRows(player.SkillStatuses,
            player.IsSeeThrough && !player.IsGhost, player.IsCounterKillActive,
            player.HasStatus(StatusFlags.Fly), Environment.TickCount64 / 1000.0);
        if (rows.Count == 0) return;

        var viewport = spriteBatch.GraphicsDevice.Viewport;
        var (x, y, width, height, visible) = ModernStatusPresentation.Layout(viewport.Width, viewport.Height,
            (int)anchor.X, (int)anchor.Y, DesiredWidth, rows.Count);
        if (visible <= 0) return;

        var panel = new Rectangle(x, y, width, height);
        var gold = theme?.Palette.Gold ?? new Color(220, 166, 80);
        spriteBatch.Draw(pixel, panel, new Color(10, 12, 10) * 0.78f);
        spriteBatch.Draw(pixel, new Rectangle(panel.X, panel.Y, panel.Width, 1), gold);
        spriteBatch.Draw(pixel, new Rectangle(panel.X, panel.Bottom - 1, panel.Width, 1), gold * 0.6f);

        var titleFont = fontSystem.GetFont(14);
        titleFont.DrawText(spriteBatch, "Status", new Vector2(panel.X + 8, panel.Y + 6), gold);
        var font = fontSystem.GetFont(13);
        // Rows are 19 px apart below the 30 px title band, matching Layout's height.
        for (int i = 0; i < visible; i++)
            font.DrawText(spriteBatch, rows[i], new Vector2(panel.X + 10, panel.Y + 30 + i * 19), Color.White * 0.92f);
    }
}
