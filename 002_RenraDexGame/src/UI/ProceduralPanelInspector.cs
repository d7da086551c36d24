/*
 * Shows a fixed 760x600 window that paints one sample of each ProceduralUI primitive at hard-coded
 * offsets, each with a grey caption. Visibility is flipped by Toggle or set through IsVisible, and
 * Draw and IsMouseOver do nothing while it is hidden. Through IUiSurface the window reports bounds
 * that reach 16 px above the panel. That strip serves as the drag handle, and UiMove shifts the
 * stored position that every rectangle is computed from.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// Debug window to verify all ProceduralUI primitives:
/// DrawPanel, DrawCartouche, DrawDivider, DrawSeal, slots, buttons, textboxes, corners.
/// Toggle with F10.
/// </summary>
public class ProceduralPanelInspector : IUiSurface
{
    private readonly Theme _theme;
    /// <summary>
    /// Changed only by Toggle and the IsVisible setter.
    /// </summary>
    private bool _isVisible;

    private const int WindowWidth = 760;
    private const int WindowHeight = 600;
    /// <summary>
    /// Top-left corner of the window; starts at (40,40) and changes only through IUiSurface.UiMove.
    /// </summary>
    private Vector2 _position = new(40, 40);

    public bool IsVisible { get => _isVisible; set => _isVisible = value; }


    public bool IsMouseOver(int mx, int my)
    {
        // Tests the 760x600 window only, not the 16 px strip above it that UiBounds adds.
        return _isVisible && Bounds.Contains(mx, my);
    }

    /// <summary>The input blocker's name for <see cref="IsMouseOver"/>.</summary>
    public bool IsMouseOverPanel(int mx, int my) => IsMouseOver(mx, my);

    /// <summary>
    /// Rebuilt from _position on each access, so it follows drags immediately.
    /// </summary>
    public Rectangle Bounds => new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);

    public ProceduralPanelInspector(Theme theme)
    {
        _theme = theme;
    }

    public void Toggle() => _isVisible = !_isVisible;

    /// <summary>
    /// Empty: the window keeps no interactive state, and dragging goes through IUiSurface.
    /// </summary>
    public void Update(GameTime gt, MouseState ms)
    {
    }

    public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible) return;
        var bounds = Bounds;

        // Window
        ProceduralUI.DrawPanel(sb, pixel, bounds, _theme.Palette, _theme.PanelEffect, noiseTexture: null, stainTexture: null);

        // Header strip inset 12 px on each side and 3 px from the top, 30 px tall.
        var headerBounds = new Rectangle(bounds.X + 12, bounds.Y + 3, bounds.Width - 24, 30);
        // Size-11 font for every grey caption below; the header cartouche is given fontSystem
        // itself.
        var headerFont = fontSystem.GetFont(11);
        ProceduralUI.DrawCartouche(sb, pixel, headerBounds, _theme.Palette, "Procedural Panel Inspector — F10", fontSystem, noiseTexture: null, icon: UiIcon.Settings);

        // --- Section: Panels ---
        var panelSections = new[]
        {
            ("280x280 (square)", new Rectangle(bounds.X + 16, bounds.Y + 40, 280, 280)),
            ("400x180 (wide)", new Rectangle(bounds.X + 320, bounds.Y + 40, 400, 180)),
            ("180x300 (tall)", new Rectangle(bounds.X + 320, bounds.Y + 240, 180, 300)),
        };

        // Each sample panel uses the window's palette and effect without noise or stain textures,
        // with its caption 2 px under the panel's bottom edge.
        foreach (var (label, rect) in panelSections)
        {
            ProceduralUI.DrawPanel(sb, pixel, rect, _theme.Palette, _theme.PanelEffect, noiseTexture: null, stainTexture: null);
            // Label below the panel
            sb.DrawString(headerFont, label, new Vector2(rect.X, rect.Bottom + 2), new Color(200, 200, 200));
        }

        // --- Section: Cartouches ---
        var cx = bounds.X + 32;
        // The left column starts 340 px down, below the square sample that ends at 320; later
        // sections advance cy by fixed steps, giving 340, 400, 436, 496 and 546.
        var cy = bounds.Y + 340;

        var cartouche = new Rectangle(cx, cy, 200, 36);
        ProceduralUI.DrawCartouche(sb, pixel, cartouche, _theme.Palette, "SECURED", fontSystem);
        sb.DrawString(headerFont, "Cartouche", new Vector2(cx, cy + 40), new Color(200, 200, 200));

        // --- Section: Dividers ---
        cy += 60;
        ProceduralUI.DrawDivider(sb, pixel, cx, cy + 10, 200, _theme.Palette);
        sb.DrawString(headerFont, "Divider", new Vector2(cx, cy + 20), new Color(200, 200, 200));

        // --- Section: Seal ---
        cy += 36;
        var sealRect = new Rectangle(cx, cy, 50, 50);
        ProceduralUI.DrawSeal(sb, pixel, sealRect, _theme.Palette);
        sb.DrawString(headerFont, "Seal", new Vector2(cx + 56, cy + 18), new Color(200, 200, 200));

        // --- Section: Corners ---
        cy += 60;
        var cornerSize = new Rectangle(cx, cy, 24, 24);
        ProceduralUI.DrawCorner(sb, pixel, cornerSize, _theme.Palette, ProceduralUI.Corner.TL);
        ProceduralUI.DrawCorner(sb, pixel, new Rectangle(cx + 30, cy, 24, 24), _theme.Palette, ProceduralUI.Corner.TR);
        ProceduralUI.DrawCorner(sb, pixel, new Rectangle(cx + 60, cy, 24, 24), _theme.Palette, ProceduralUI.Corner.BL);
        ProceduralUI.DrawCorner(sb, pixel, new Rectangle(cx + 90, cy, 24, 24), _theme.Palette, ProceduralUI.Corner.BR);
        sb.DrawString(headerFont, "Corners (TL/TR/BL/BR)", new Vector2(cx, cy + 28), new Color(200, 200, 200));

        // --- Section: Slot ---
        cy += 50;
        ProceduralUI.DrawSlot(sb, pixel, new Rectangle(cx, cy, 56, 56), _theme.Palette);
        sb.DrawString(headerFont, "Slot", new Vector2(cx + 64, cy + 22), new Color(200, 200, 200));

        // --- Section: Buttons ---
        var btnY = cy;
        // Buttons share the slot's row, shifted 130 px right, each 80x26 with 10 px gaps, one per
        // ButtonState.
        var btnX = cx + 130;
        ProceduralUI.DrawButton(sb, pixel, new Rectangle(btnX, btnY, 80, 26), _theme.Palette, ProceduralUI.ButtonState.Normal);
        ProceduralUI.DrawButton(sb, pixel, new Rectangle(btnX + 90, btnY, 80, 26), _theme.Palette, ProceduralUI.ButtonState.Hover);
        ProceduralUI.DrawButton(sb, pixel, new Rectangle(btnX + 180, btnY, 80, 26), _theme.Palette, ProceduralUI.ButtonState.Pressed);
        ProceduralUI.DrawButton(sb, pixel, new Rectangle(btnX + 270, btnY, 80, 26), _theme.Palette, ProceduralUI.ButtonState.Disabled);
        sb.DrawString(headerFont, "Button (Normal / Hover / Pressed / Disabled)", new Vector2(btnX, btnY + 30), new Color(200, 200, 200));
    }

    /// <summary>
    /// Draws four strips of thickness t along the inside edges of r; they overlap at the corners.
    /// </summary>
    private static void DrawBorder(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c, int t)
    {
        sb.Draw(pixel, new Rectangle(r.X, r.Y, r.Width, t), c);
        sb.Draw(pixel, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        sb.Draw(pixel, new Rectangle(r.X, r.Y, t, r.Height), c);
        sb.Draw(pixel, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
    }

    bool IUiSurface.UiVisible => IsVisible;
    /// <summary>
    /// Extends the window 16 px upward so the surface includes a strip above the panel.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
    /// <summary>
    /// The drag handle is that 16 px strip, inset 8 px from the left and ending 48 px short of the
    /// right; with position (40,40) it is (48,24,704,16).
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
    /// <summary>
    /// Adds the drag delta straight to _position, so Bounds, UiBounds and the drawing all move
    /// together.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
}
