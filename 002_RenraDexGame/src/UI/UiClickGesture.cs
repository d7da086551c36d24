using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// Debounced, latched click detection for the UI layer.
///
/// A click only latches when the press STARTS on the given region (Photoshop
/// semantics): pressing over a panel and dragging the button off does nothing,
/// and dragging the button onto it mid-press does nothing either. That kills the
/// "stuck inside a panel by artifact" bug where a press beginning on a
/// full-screen panel could later land on a control when the panel relocated.
/// </summary>
public struct UiClickGesture
{
    private bool _held;
    private bool _armed;
    private bool _moved;
    private Point _origin;

    /// <summary>
    /// Returns true on the frame a click completes: the button came up over the
    /// same region it went down on, having never moved more than a click's worth.
    /// </summary>
    public bool Update(MouseState mouse, Rectangle bounds)
    {
        // Pressed-to-released is detected against the previous frame's state, so Update must run
        // exactly once per frame.
        bool down = mouse.LeftButton == ButtonState.Pressed;
        if (down && !_held)
        {
            _armed = bounds.Contains(mouse.Position);
            _origin = mouse.Position;
            _moved = false;
        }

        if (_armed)
        {
            // The 4px slack tolerates hand jitter. A move of 5px on either axis cancels the click
            // for the rest of the press, even if the pointer comes back.
            if (Math.Abs(mouse.X - _origin.X) > 4 || Math.Abs(mouse.Y - _origin.Y) > 4)
                _moved = true;
        }

        // The release must also land inside bounds, so pressing on the control and releasing off
        // it does nothing.
        bool clicked = !down && _held && _armed && !_moved && bounds.Contains(mouse.Position);
        if (!down)
            _armed = false;

        _held = down;
        return clicked;
    }
}
