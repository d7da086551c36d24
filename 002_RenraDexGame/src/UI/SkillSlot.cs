using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Skills;

namespace RenraDex.Game.UI;

/// <summary>
/// The skill button beside the last hotkey slot: it shows the selected spell's icon (the skills
/// glyph when none is selected), and a click on it reports <see cref="WasClicked"/> for one
/// update so the scene toggles the skill box.
/// </summary>
public sealed class SkillSlot : IUiSurface
{
    private const int Size = 40;
    private const int Gap = 4;

    private readonly SkillManager _skillManager;
    private SkillIconLoader? _iconLoader;
    private Texture2D? _frame;
    private Rectangle _bounds = new(0, 0, Size, Size);
    private Point _offset;
    private MouseState _previousMouse;
    private bool _hovered;

    /// <summary>Makes the slot for the player's spells.</summary>
    public SkillSlot(SkillManager skillManager) => _skillManager = skillManager;

    /// <summary>True for the one update in which the slot was clicked.</summary>
    public bool WasClicked { get; private set; }

    /// <summary>Uses the hotkey slot art as the frame.</summary>
    public void SetHotkeyTexture(Texture2D? texture) => _frame = texture;

    /// <summary>Sets the loader of spell icons.</summary>
    public void SetSkillIconLoader(SkillIconLoader iconLoader) => _iconLoader = iconLoader;

    /// <summary>Places the slot right of the last hotkey slot, whose right edge and top are given.</summary>
    public void SetPositionAfterF10(int right, int top) =>
        _bounds = new Rectangle(right + Gap + _offset.X, top + _offset.Y, Size, Size);

    /// <summary>Whether the point is over the slot.</summary>
    public bool IsMouseOver(int x, int y) => _bounds.Contains(x, y);

    /// <summary>Tracks hover and turns a left press on the slot into <see cref="WasClicked"/>.</summary>
    public void Update(GameTime gameTime, MouseState mouse, int screenWidth, int screenHeight)
    {
        _hovered = _bounds.Contains(mouse.Position);
        WasClicked = _hovered && mouse.LeftButton == ButtonState.Pressed
            && _previousMouse.LeftButton == ButtonState.Released;
        _previousMouse = mouse;
    }

    /// <summary>Draws the frame, the selected spell's icon or the skills glyph, and its level.</summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
    {
        if (_frame != null) spriteBatch.Draw(_frame, _bounds, Color.White);
        else spriteBatch.Draw(pixel, _bounds, new Color(20, 18, 14, 220));
        var inner = new Rectangle(_bounds.X + 4, _bounds.Y + 4, Size - 8, Size - 8);
        var spell = _skillManager.SelectedSpell;
        if (spell != null && _iconLoader?.GetIcon(spell.Data.ID) is Texture2D icon)
            spriteBatch.Draw(icon, inner, Color.White);
        else
            UiIcons.Draw(spriteBatch, UiIcon.Skills, inner);
        if (spell != null)
            font.DrawText(spriteBatch, $"Lv{spell.Data.Level}", new Vector2(_bounds.X + 3, _bounds.Bottom - 13), Color.White);
        if (_hovered)
            spriteBatch.Draw(pixel, _bounds, Color.White * 0.12f);
    }

    bool IUiSurface.UiVisible => true;
    Rectangle IUiSurface.UiBounds => _bounds;
    void IUiSurface.UiMove(Point delta)
    {
        // The scene re-places the slot every frame, so a moved slot keeps its offset from there.
        _offset += delta;
        _bounds.Offset(delta);
    }
}
