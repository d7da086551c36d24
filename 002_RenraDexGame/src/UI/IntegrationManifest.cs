/*
 * Lets UI elements be treated as IUiSurface. UiSurfaceBinding forwards visibility, bounds and
 * moves to the delegates it is given. The interface makes hit testing a bounds check by default
 * and gives empty drag bounds by default.
 */
using System;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.UI;

public sealed class UiSurfaceBinding : IUiSurface {
	private Func<bool> _visible;
	private Func<Rectangle> _bounds;
	private Action<Point> _move;
	private Func<Rectangle> _drag;

	public UiSurfaceBinding(Func<bool> visible, Func<Rectangle> bounds, Action<Point> move, Func<Rectangle> drag = null) {
		_visible = visible;
		_bounds = bounds;
		_move = move;
		_drag = drag;
	}

	public bool UiVisible => _visible();
	public Rectangle UiBounds => _bounds();
	/// <summary>
	/// With no drag delegate, the drag bounds are Rectangle.Empty.
	/// </summary>
	public Rectangle UiDragBounds => _drag != null ? _drag() : Rectangle.Empty;
	public void UiMove(Point delta) => _move(delta);
}

public interface IUiSurface {
	bool UiVisible { get; }
	Rectangle UiBounds { get; }
	void UiMove(Point delta);
	bool UiHitTest(Point point) => UiBounds.Contains(point);
	Rectangle UiDragBounds => Rectangle.Empty;
}
