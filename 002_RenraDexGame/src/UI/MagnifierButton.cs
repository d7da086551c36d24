using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// "Open search" control for the main HUD. Shows the magnifier glyph and flags a
/// click through <see cref="ClickConsumed"/>.
/// </summary>
public class MagnifierButton : IUiSurface
{
    private const int ButtonWidth = 40;
    private const int ButtonHeight = 40;

    private Vector2 _position;
    private MouseState _previousMouseState;
    private bool _clickConsumed;
    private UiClickGesture _clickGesture;
    private Vector2 _uiOffset;

    /// <summary>Fired whenever the user clicks the button.</summary>
    public event Action? OnClicked;

    /// <summary>True once, on the frame of a valid click inside the button bounds.</summary>
    public bool ClickConsumed => _clickConsumed;

    public Rectangle Bounds => new((int)_position.X, (int)_position.Y, ButtonWidth, ButtonHeight);

    /// <summary>Hover hit-test.</summary>
    public bool IsMouseOver(int mouseX, int mouseY) => Bounds.Contains(mouseX, mouseY);

    public void LoadContent(GraphicsDevice graphicsDevice, string contentRootPath) { }

    /// <summary>
    /// The accumulated drag offset is added, so a layout reposition keeps where the user dragged
    /// the button.
    /// </summary>
    public void SetPosition(Vector2 position) => _position = position + _uiOffset;

    public void Update(MouseState mouseState)
    {
        // Reset every frame so ClickConsumed is true only for the single frame of the click.
        _clickConsumed = false;

        // The gesture decides what counts as a click within Bounds; the handler runs before the
        // flag is set.
        if (_clickGesture.Update(mouseState, Bounds))
        {
            OnClicked?.Invoke();
            _clickConsumed = true;
        }

        _previousMouseState = mouseState;
    }

    public void Draw(SpriteBatch spriteBatch)
    {
        // Magnifier glyph drawn in the button bounds, so it reads as a search control.
        UiIcons.Draw(spriteBatch, UiIcon.Search, Bounds);
    }

    bool IUiSurface.UiVisible => true;
    Rectangle IUiSurface.UiBounds => Bounds;
    Rectangle IUiSurface.UiDragBounds => Bounds;
    /// <summary>
    /// Moves both the offset and the current position, so the drag shows immediately and survives
    /// later SetPosition calls.
    /// </summary>
    void IUiSurface.UiMove(Point d) { _uiOffset += d.ToVector2(); _position += d.ToVector2(); }
}
