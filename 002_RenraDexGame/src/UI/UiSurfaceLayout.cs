using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// Arranges the game's loose UI windows: every registered <see cref="IUiSurface"/> that is
/// not persistent is placed inside the central area of the screen, as far as possible away
/// from the windows arranged before it. Persistent windows are never auto-placed; they are
/// only kept on the screen when the viewport changes and act as obstacles for the others.
/// </summary>
/// <remarks>
/// Windows can be dragged by their drag area with the left button; a drag is clamped to
/// the viewport below the title bar.
/// </remarks>
public sealed class UiSurfaceLayout : IDisposable
{
    private const int MinGap = 8;
    private const int SiteMargin = 8;

    /// <summary>The layout that arranged the windows most recently, or null once it has been disposed.</summary>
    internal static UiSurfaceLayout? Current { get; private set; }

    private sealed class Entry
    {
        public readonly IUiSurface Surface;
        public readonly bool Persistent;
        public bool WasVisible;
        public Point Size;

        public Entry(IUiSurface surface, bool persistent)
        {
            Surface = surface;
            Persistent = persistent;
        }
    }

    private readonly List<Entry> _entries = new();
    private readonly List<Rectangle> _obstacles = new();

    private Rectangle _viewport;
    private int _titleHeight;
    private bool _held;
    private bool _ownsGesture;
    private IUiSurface? _drag;
    private Point _lastPointer;
    private IUiSurface? _gestureOwner;

    /// <summary>Master switch for hit testing and pointer handling.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether the last <see cref="UpdatePointer"/> claimed the pointer: a button
    /// was pressed over a tracked window or over other interface and is still held, or was
    /// just released.</summary>
    public bool CapturesPointer { get; private set; }

    /// <summary>Whether a window is currently being dragged.</summary>
    public bool IsDragging => _drag != null;

    public void Dispose()
    {
        if (Current == this) Current = null;
        _entries.Clear();
        _obstacles.Clear();
        _drag = null;
        _held = _ownsGesture = CapturesPointer = false;
    }

    /// <summary>Registers a window; registering the same window twice is harmless.</summary>
    public void Track(IUiSurface surface, bool required = false)
    {
        if (surface != null && !_entries.Any(e => e.Surface == surface))
            _entries.Add(new Entry(surface, required));
    }

    /// <summary>
    /// The centre band windows are placed into: the 16:9 frame of the game window, so a
    /// wide window does not push windows out to the far left and right.
    /// </summary>
    public static Rectangle CentralArea(Rectangle viewport)
    {
        // Widths are computed in long so Height * 16 cannot overflow; e.g. a 2560x1080 viewport
        // gives 1920 wide, offset 320 from each side, while a 1280x1024 viewport keeps its full
        // 1280.
        int width = Math.Min(viewport.Width, (int)(viewport.Height * 16L / 9));
        return new Rectangle(viewport.X + (viewport.Width - width) / 2, viewport.Y, width, viewport.Height);
    }

    /// <summary>Moves <paramref name="bounds"/> so that it lies inside <paramref name="area"/> where it fits.</summary>
    public static Rectangle Clamp(Rectangle bounds, Rectangle area) =>
        new(
            Math.Clamp(bounds.X, area.Left, Math.Max(area.Left, area.Right - bounds.Width)),
            Math.Clamp(bounds.Y, area.Top, Math.Max(area.Top, area.Bottom - bounds.Height)),
            bounds.Width,
            bounds.Height);

    /// <summary>
    /// Chooses a place inside <paramref name="area"/> that covers as little of
    /// <paramref name="obstacles"/> as possible. Candidates are generated from the
    /// <paramref name="area"/> edges and from the edges of each obstacle, every candidate
    /// is clamped into <paramref name="area"/>, and ties are broken by the distance from
    /// the clamped <paramref name="bounds"/>.
    /// </summary>
    public static Rectangle Place(Rectangle bounds, Rectangle area, IReadOnlyList<Rectangle> obstacles)
    {
        Rectangle start = Clamp(bounds, area);
        // The clamped start position is always a candidate, so with no obstacles the result is the
        // clamped bounds itself at distance zero.
        List<int> xs = new() { start.X, area.Left, area.Right - bounds.Width };
        List<int> ys = new() { start.Y, area.Top, area.Bottom - bounds.Height };
        foreach (Rectangle o in obstacles)
        {
            // Each obstacle offers the slots just right of, left of, below and above it, MinGap
            // apart; every x is combined with every y, so the work grows with the square of the
            // obstacle count.
            xs.Add(o.Right + MinGap);
            xs.Add(o.Left - bounds.Width - MinGap);
            ys.Add(o.Bottom + MinGap);
            ys.Add(o.Top - bounds.Height - MinGap);
        }

        long bestOverlap = long.MaxValue;
        long bestDistance = long.MaxValue;
        Rectangle best = start;
        foreach (int x in xs)
        {
            foreach (int y in ys)
            {
                Rectangle candidate = Clamp(new Rectangle(x, y, bounds.Width, bounds.Height), area);
                long overlap = 0;
                foreach (Rectangle o in obstacles)
                {
                    Rectangle grown = o;
                    // Obstacles are grown by 6 on every side, so a candidate closer than 6 pixels
                    // still counts as overlapping and candidates spaced by MinGap are preferred.
                    grown.Inflate(6, 6);
                    Rectangle both = Rectangle.Intersect(candidate, grown);
                    // Intersect returns an empty rectangle when there is no overlap, so
                    // non-touching obstacles add zero; the area is summed in long to avoid int
                    // overflow.
                    overlap += (long)both.Width * both.Height;
                }

                long dx = candidate.X - start.X;
                long dy = candidate.Y - start.Y;
                long distance = dx * dx + dy * dy;
                // Least total overlap wins; among equal overlaps the candidate nearest the
                // window's own clamped position wins, and the first one found keeps the tie.
                if (overlap < bestOverlap || overlap == bestOverlap && distance < bestDistance)
                {
                    best = candidate;
                    bestOverlap = overlap;
                    bestDistance = distance;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Positions every tracked window. Call it with the viewport of the window the game
    /// is drawn into: persistent windows are registered as obstacles first, so the
    /// windows placed afterwards route around them.
    /// </summary>
    public void Arrange(Rectangle viewport, int titleHeight)
    {
        Current = this;
        _titleHeight = titleHeight;
        // A changed viewport forces every window, persistent or not, to be repositioned this pass.
        bool reset = _viewport != viewport;
        _viewport = viewport;

        // The playfield starts below the title bar plus a margin and keeps a margin at the bottom;
        // its height is at least 1 so Clamp and Place never get a negative area.
        Rectangle playfield = new(viewport.X, viewport.Y + titleHeight + SiteMargin,
            viewport.Width, Math.Max(1, viewport.Height - titleHeight - 2 * SiteMargin));

        Rectangle area = CentralArea(viewport);
        // Placement is horizontally limited to the 16:9 band but vertically follows the playfield
        // below the title bar.
        area.Y = playfield.Y;
        area.Height = playfield.Height;

        _obstacles.Clear();
        // Persistent windows first, so the windows placed afterwards route around them.
        // They are only ever moved back onto the screen when the viewport changes.
        foreach (Entry slot in _entries.Where(e => e.Persistent && e.Surface.UiVisible))
        {
            Rectangle bounds = slot.Surface.UiBounds;
            if (reset)
                slot.Surface.UiMove(Clamp(bounds, playfield).Location - bounds.Location);
            // The bounds are read again after the move so the obstacle records where the window
            // actually is now.
            _obstacles.Add(slot.Surface.UiBounds);
        }

        foreach (Entry slot in _entries)
        {
            IUiSurface surface = slot.Surface;
            if (!surface.UiVisible)
            {
                slot.WasVisible = false;
                continue;
            }

            Rectangle bounds = surface.UiBounds;
            // Windows with no size yet are skipped without updating WasVisible or Size, so they
            // are placed once ArrangeMeasured or a later Arrange sees a real size.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                continue;

            // A loose window is placed only when it has just become visible, the viewport changed
            // or its size changed; otherwise it stays wherever the player dragged it.
            if (!slot.Persistent && (!slot.WasVisible || reset || slot.Size != bounds.Size))
            {
                // Windows placed here are added to the obstacle list, so later windows avoid
                // them as well as the persistent ones.
                Rectangle place = Place(bounds, area, _obstacles);
                surface.UiMove(place.Location - bounds.Location);
                _obstacles.Add(surface.UiBounds);
            }

            slot.WasVisible = true;
            slot.Size = bounds.Size;
        }
    }

    /// <summary>
    /// Places a window whose size only becomes known later, using the obstacles
    /// registered by the last <see cref="Arrange"/>. Does nothing for persistent or
    /// hidden windows, or when the window was already placed at its current size.
    /// </summary>
    internal void ArrangeMeasured(IUiSurface surface)
    {
        Entry? slot = _entries.FirstOrDefault(e => e.Surface == surface);
        if (slot == null || slot.Persistent || !surface.UiVisible)
            return;
        Rectangle bounds = surface.UiBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0 || slot.WasVisible && slot.Size == bounds.Size)
            return;

        // The area is rebuilt from the stored viewport and title height the same way Arrange
        // builds it.
        Rectangle area = CentralArea(_viewport);
        area.Y += _titleHeight + SiteMargin;
        area.Height = Math.Max(1, area.Height - _titleHeight - 2 * SiteMargin);
        surface.UiMove(Place(bounds, area, _obstacles).Location - bounds.Location);
        // Like the windows Arrange places, this one is an obstacle for those measured after it.
        _obstacles.Add(surface.UiBounds);
        slot.WasVisible = true;
        slot.Size = bounds.Size;
    }

    /// <summary>True when (x, y) is over any visible tracked window, except
    /// <paramref name="except"/>.</summary>
    public bool HitTest(int x, int y, IUiSurface? except = null) =>
        Enabled && _entries.Any(e => e.Surface != except && e.Surface.UiVisible && e.Surface.UiHitTest(new Point(x, y)));

    /// <summary>True when the pointer is captured this frame by a gesture that
    /// <paramref name="surface"/> does not own.</summary>
    public bool CapturesPointerExcept(IUiSurface surface) =>
        CapturesPointer && _gestureOwner != surface;

    /// <summary>
    /// Processes one frame of pointer input. A press picks the topmost visible window
    /// under the pointer as the gesture owner; a left press inside that window's drag
    /// area starts dragging it until the buttons are released.
    /// </summary>
    public void UpdatePointer(MouseState mouse, bool active)
    {
        if (!active || !Enabled)
        {
            _held = false;
            _ownsGesture = false;
            _drag = null;
            _gestureOwner = null;
            CapturesPointer = false;
            return;
        }

        CapturesPointer = false;
        bool held = mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed;
        if (held && !_held)
        {
            // The last registered entry is treated as the topmost one under the pointer.
            Entry? under = _entries.LastOrDefault(e => e.Surface.UiVisible && e.Surface.UiHitTest(mouse.Position));
            _gestureOwner = under?.Surface;
            // A press over a tracked window or over other interface is never passed on
            // as world input.
            _ownsGesture = under != null || UIInputBlocker.IsMouseOverUI(mouse.X, mouse.Y);
            // Only a fresh left press inside the drag area starts a drag; a right press can own
            // the gesture but never drags.
            if (mouse.LeftButton == ButtonState.Pressed && under != null && under.Surface.UiDragBounds.Contains(mouse.Position))
                _drag = under.Surface;
        }

        // Capture stays on for the release frame too, because _held is still true then, so the
        // release is not passed on as world input.
        CapturesPointer = _ownsGesture && (held || _held);

        // Requiring both held and _held skips the press frame, where _lastPointer is from an
        // earlier frame and the offset would jump.
        if (_drag is { UiVisible: true } && held && _held)
        {
            Rectangle before = _drag.UiBounds;
            Rectangle bounds = before;
            bounds.Offset(mouse.Position - _lastPointer);
            Rectangle limit = _viewport;
            // Drags are clamped below the game's title bar, which can differ from the titleHeight
            // passed to Arrange.
            limit.Y += Game1.TitleBarHeight;
            limit.Height -= Game1.TitleBarHeight;
            _drag.UiMove(Clamp(bounds, limit).Location - before.Location);
        }

        if (!held)
        {
            _drag = null;
            _ownsGesture = false;
        }

        _held = held;
        _lastPointer = mouse.Position;
    }
}
