/*
 * Static drawing helpers paint each full-screen update dialog onto a black-filled viewport,
 * placing every line with Centered at a height offset from the vertical middle. The restart prompt
 * and the download-failed screen both draw their button at RestartButtonBounds, so a caller that
 * hit-tests that same rectangle matches what is drawn. The mouse point passed in only selects the
 * hover colour; clicks are not handled here. Centered is internal and is also used by the progress
 * overlay.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Updates;

/// <summary>
/// The intro's full-screen update dialogs: the status line while checking, the restart prompt
/// once an update is staged, and the download-failed screen. Each draws into an open batch.
/// </summary>
public static class UpdateScreen
{
    /// <summary>
    /// Title colour shared by all three dialogs.
    /// </summary>
    private static readonly Color Gold = new(220, 190, 130);

    /// <summary>The RESTART button, shared by the restart prompt and the download-failed screen.</summary>
    public static Rectangle RestartButtonBounds(Viewport viewport) =>
        new(viewport.Width / 2 - 110, viewport.Height / 2 + 60, 220, 52);

    /// <summary>"Searching for updates" with animated dots.</summary>
    public static void DrawStatus(SpriteBatch batch, Texture2D pixel, FontSystem titleFonts, FontSystem textFonts,
        Viewport viewport, string status, double timeSeconds)
    {
        // Filling the whole viewport black first hides anything drawn earlier in the frame.
        batch.Draw(pixel, viewport.Bounds, Color.Black);
        // Cycles through zero to three dots, three steps a second: at 1.0 s (int)3 % 4 gives
        // "...", and at 1.4 s (int)4.2 % 4 gives no dots.
        string dots = new('.', (int)(timeSeconds * 3) % 4);
        Centered(batch, titleFonts.GetFont(30), status + dots, viewport, viewport.Height / 2 - 20, Gold);
        Centered(batch, textFonts.GetFont(16), "Please wait", viewport, viewport.Height / 2 + 24, Color.White * 0.6f);
    }

    /// <summary>The update is staged: restart to apply it.</summary>
    public static void DrawRestart(SpriteBatch batch, Texture2D pixel, FontSystem titleFonts, FontSystem textFonts,
        Viewport viewport, Point mouse, string? error)
    {
        batch.Draw(pixel, viewport.Bounds, Color.Black);
        Centered(batch, titleFonts.GetFont(32), "Update ready", viewport, viewport.Height / 2 - 80, Gold);
        Centered(batch, textFonts.GetFont(18), "Restart the game to install the update.", viewport,
            viewport.Height / 2 - 20, Color.White * 0.8f);
        // The error line is drawn only when one is given, in the gap between the message and the
        // button.
        if (error != null)
            Centered(batch, textFonts.GetFont(16), error, viewport, viewport.Height / 2 + 20, new Color(255, 100, 100));
        DrawButton(batch, pixel, titleFonts, RestartButtonBounds(viewport), "RESTART", mouse);
    }

    /// <summary>The game files could not be downloaded: retry or leave with ESC.</summary>
    public static void DrawDownloadFailed(SpriteBatch batch, Texture2D pixel, FontSystem titleFonts,
        Viewport viewport, Point mouse, string reason)
    {
        batch.Draw(pixel, viewport.Bounds, Color.Black);
        Centered(batch, titleFonts.GetFont(30), "Your game files can't be downloaded", viewport,
            viewport.Height / 2 - 80, Gold);
        // Drawn from the title font system at size 16, in red, above the instructions line.
        Centered(batch, titleFonts.GetFont(16), reason, viewport, viewport.Height / 2 - 24, new Color(255, 120, 100));
        Centered(batch, titleFonts.GetFont(14), "Click RESTART to try again, or press ESC to exit.", viewport,
            viewport.Height / 2 + 8, Color.White * 0.6f);
        DrawButton(batch, pixel, titleFonts, RestartButtonBounds(viewport), "RESTART", mouse);
    }

    /// <summary>
    /// Hover changes only the fill colour, and the border is four one-pixel strips along the
    /// rectangle's edges. The caption is centred on the rectangle's centre by subtracting half its
    /// measured size.
    /// </summary>
    private static void DrawButton(SpriteBatch batch, Texture2D pixel, FontSystem fonts, Rectangle rect, string caption, Point mouse)
    {
        bool hover = rect.Contains(mouse);
        batch.Draw(pixel, rect, hover ? new Color(90, 72, 34) : new Color(60, 48, 24));
        var border = new Color(200, 170, 80);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), border);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), border);
        batch.Draw(pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), border);
        batch.Draw(pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), border);
        var font = fonts.GetFont(22);
        var size = font.MeasureString(caption);
        font.DrawText(batch, caption, new Vector2(rect.Center.X - size.X / 2, rect.Center.Y - size.Y / 2), new Color(255, 220, 130));
    }

    /// <summary>
    /// Centres horizontally only, and y is the text's top: with a 1280 px viewport and a 200 px
    /// wide string, x is (1280 - 200) / 2 = 540.
    /// </summary>
    internal static void Centered(SpriteBatch batch, SpriteFontBase font, string text, Viewport viewport, float y, Color color)
    {
        var size = font.MeasureString(text);
        font.DrawText(batch, text, new Vector2((viewport.Width - size.X) / 2, y), color);
    }
}
