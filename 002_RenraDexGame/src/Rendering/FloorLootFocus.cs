/*
 * Picks which floor-loot labels to show around the mouse each frame and places them on screen
 * without overlapping. Callers clear candidates with BeginFrame, register each drop with Add, then
 * call Arrange with the mouse position, viewport size and inspect flag. After that, Labels,
 * SelectedUID and HiddenLabelCount hold the result, and HitTest maps a point back to a label.
 * Arrange keeps a selection while the mouse stays near it, limits ordinary labels to four outside
 * inspection, and skips relayout when nothing relevant changed. FloorLootPresentation supplies the
 * Alt-inspection key test and the importance rule.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;

namespace RenraDex.Game.Rendering;

public sealed class FloorLootFocus
{
    private readonly List<Candidate> _candidates = new();
    private readonly List<Label> _labels = new();
    /// <summary>
    /// Together with _inspection and the layout size, this is what Arrange compares against to
    /// decide whether the previous layout can be kept.
    /// </summary>
    private List<Candidate> _lastChosen = new();
    private bool _inspection;
    private float _layoutWidth;
    private float _layoutHeight;

    public IReadOnlyList<Label> Labels => _labels;
    public uint SelectedUID { get; private set; }
    public int HiddenLabelCount { get; private set; }
    public void BeginFrame() => _candidates.Clear();

    /// <summary>
    /// Important icons are fixed at 28. Others range from 22 to 32 by celebration: a fresh item
    /// aged 0.875 gives celebration 0.5, so 22 + 5 = 27 before scale.
    /// </summary>
    public float IconSize(bool fresh, double age, bool important, float scale = 1f)
        => (important ? 28f : 22f + 10f * Celebration(fresh, age)) * scale;

    public float Glow(bool fresh, double age, bool important)
        => important ? 0.22f : 0.35f * Celebration(fresh, age);

    /// <summary>
    /// Full value up to age 0.65, then falls linearly to 0 at age 1.1. Non-fresh items always get
    /// 0.
    /// </summary>
    private static float Celebration(bool fresh, double age)
        => fresh ? 1f - Math.Clamp((float)(age - 0.65) / 0.45f, 0f, 1f) : 0f;
    public void Add(
        uint uid,
        float x,
        float y,
        float width,
        float height,
        bool important,
        float iconRadius = 12f)
    {
        _candidates.Add(new Candidate(uid, x, y, width, height, important, iconRadius));
    }

    /// <summary>
    /// Returns the first label containing the point, scanning in placement order, or 0 when none
    /// does.
    /// </summary>
    public uint HitTest(float x, float y)
    {
        foreach (var label in _labels)
        {
            if (label.Contains(x, y))
                return label.UID;
        }
        return 0;
    }

    public void Arrange(
        float mouseX,
        float mouseY,
        float width,
        float height,
        bool inspect)
    {
        var previousSelection = SelectedUID;
        // Hit-tests last frame's labels, before _labels is rebuilt below.
        var pointedLabel = HitTest(mouseX, mouseY);
        var inspectionUnchanged = inspect == _inspection;
        _inspection = inspect;
        const int labelDragPadding = 4;

        // Ties on distance are broken by UID, so the choice does not depend on the order of Add
        // calls.
        var nearest = _candidates
            .OrderBy(c => DistanceSquared(c, mouseX, mouseY))
            .ThenBy(c => c.UID)
            .FirstOrDefault();

        // Pointing at a label selects it only when the inspect flag did not toggle, because a
        // toggle makes the old label positions stale.
        if (inspectionUnchanged && _candidates.Any(c => c.UID == pointedLabel))
        {
            SelectedUID = pointedLabel;
        }
        else if (!_candidates.Any(c => c.UID == SelectedUID &&
            DistanceSquared(c, mouseX, mouseY) <= Square(RadiusFor(c) + labelDragPadding)))
        {
            // A held selection survives while the mouse is within its radius plus 4 pixels.
            // Otherwise the nearest candidate inside RadiusFor is chosen, or 0. For icon radius
            // 12, selection starts within 16 pixels and is kept out to 20.
            SelectedUID = nearest.UID != 0
                && DistanceSquared(nearest, mouseX, mouseY) <= Square(RadiusFor(nearest))
                    ? nearest.UID
                    : 0;
        }

        // Ordinary candidates qualify within 90 pixels of the mouse, or if selected, or all of
        // them while inspecting. The selected one sorts first so Take keeps it.
        var pool = _candidates
            .Where(c => !c.Important && (inspect
                || DistanceSquared(c, mouseX, mouseY) <= 90f * 90f
                || c.UID == SelectedUID))
            .OrderBy(c => c.UID == SelectedUID ? 0 : 1)
            .ThenBy(c => DistanceSquared(c, mouseX, mouseY))
            .ThenBy(c => c.UID);
        IEnumerable<Candidate> budgeted = inspect
            ? pool
            : pool.Take(4);
        // Important candidates bypass the budget. This order is placement priority, so the
        // selection claims space first, then important items.
        var chosen = budgeted
            .Concat(_candidates.Where(c => c.Important))
            .OrderBy(c => c.UID == SelectedUID ? 0 : c.Important ? 1 : 2)
            .ThenBy(c => c.UID)
            .ToList();
        // Candidate equality compares every field, so any moved anchor or resized label forces a
        // full relayout.
        if (inspectionUnchanged &&
            previousSelection == SelectedUID &&
            width == _layoutWidth &&
            height == _layoutHeight &&
            chosen.SequenceEqual(_lastChosen))
        {
            return;
        }

        // Built from last frame's chosen list, so a label is reused only if its icon radius is
        // unchanged.
        var oldRadii = _lastChosen.ToDictionary(c => c.UID, c => c.IconRadius);
        _lastChosen = chosen;
        // Set before placement because MakeLabel and TryPlace clamp against these fields.
        _layoutWidth = width;
        _layoutHeight = height;
        var oldLabels = _labels.ToDictionary(label => label.UID);
        _labels.Clear();
        HiddenLabelCount = 0;
        var cells = new Dictionary<(int X, int Y), List<Label>>();
        // A single budget shared by every label in this pass, bounding the work when many labels
        // crowd the view.
        const int maximumPlacementAttempts = 12_000;
        var remainingAttempts = maximumPlacementAttempts;

        foreach (var c in chosen)
        {
            // Keeps each label inside the 4-pixel margins on both sides.
            var w = Math.Min(c.Width, width - 8f);
            var h = c.Height;

            if (inspectionUnchanged && oldLabels.TryGetValue(c.UID, out var oldLabel) &&
                oldRadii.TryGetValue(c.UID, out var oldRadius) &&
                oldRadius == c.IconRadius)
            {
                // Keeps the old offset from its anchor, so a label that was already placed follows
                // its item instead of jumping.
                var preserved = MakeLabel(
                        oldLabel.X + c.X - oldLabel.AnchorX,
                        oldLabel.Y + c.Y - oldLabel.AnchorY, c, w, h);
                if (TryPlace(preserved, cells))
                {
                    Add(preserved, cells);
                    continue;
                }
            }

            // Preferred slot is centred above the icon with a 5-pixel gap.
            var preferred = MakeLabel(
                    c.X - w / 2f,
                    c.Y - c.IconRadius - 5f - h, c, w, h);

            if (TryPlace(preferred, cells))
            {
                Add(preferred, cells);
                continue;
            }

            var placed = false;
            for (int ring = 0;
                 ring < 1 + (int)(width / Math.Max(w + 6f, 1f)) && !placed && remainingAttempts > 0;
                 ring++)
            {
                // Columns alternate outward: ring 0, 1, 2, 3 give xIndex 0, 1, -1, 2, each step
                // being w + 6.
                var xIndex = ring == 0 ? 0
                    : (ring + 1) / 2 * (ring % 2 == 1 ? 1 : -1);
                for (int yIndex = 1;
                     yIndex < 2 + (int)(height / Math.Max(h + 4f, 1f)) * 2 &&
                     remainingAttempts > 0;
                     yIndex++)
                {
                    remainingAttempts--;
                    // yIndex 1, 2, 3, 4 give offsets -1, 1, -2, 2 rows of h + 4, starting upward.
                    // Offset 0 is skipped because it matches the preferred row.
                    var yOffset = (yIndex + 1) / 2 * (yIndex % 2 == 1 ? -1 : 1);
                    var candidate = MakeLabel(
                            c.X - w / 2f + xIndex * (w + 6f),
                            c.Y - c.IconRadius - 5f - h + yOffset * (h + 4f),
                            c, w, h);

                    if (TryPlace(candidate, cells))
                    {
                        Add(candidate, cells);
                        placed = true;
                        break;
                    }
                }
            }

            // Unplaced labels are dropped from Labels and only counted.
            if (!placed)
                HiddenLabelCount++;
        }
    }

    /// <summary>
    /// Math.Max keeps the clamp's upper bound at least 4, so Math.Clamp gets a valid range even
    /// when a label is larger than the view.
    /// </summary>
    private Label MakeLabel(
        float x,
        float y,
        in Candidate candidate,
        float labelWidth,
        float labelHeight)
        => new(candidate.UID,
            Math.Clamp(x, 4f, Math.Max(4f, _layoutWidth - labelWidth - 4f)),
            Math.Clamp(y, 4f, Math.Max(4f, _layoutHeight - labelHeight - 4f)),
            labelWidth, labelHeight, candidate.X, candidate.Y);

    /// <summary>
    /// The margin test still rejects labels that clamping could not fit. Only grid cells covered by
    /// the rectangle grown by 3 pixels are scanned, and any padded overlap with a stored label
    /// fails.
    /// </summary>
    private bool TryPlace(Label label, Dictionary<(int X, int Y), List<Label>> cells)
    {
        // Labels use a sparse grid rather than comparing against every live object.
        const float padding = 3f;
        const float cellWidth = 64f;
        const float cellHeight = 32f;

        if (label.X < 4 || label.Y < 4 ||
            label.X + label.Width > _layoutWidth - 4 ||
            label.Y + label.Height > _layoutHeight - 4)
            return false;

        for (int cx = (int)((label.X - padding) / cellWidth);
             cx <= (int)((label.X + label.Width + padding) / cellWidth); cx++)
        for (int cy = (int)((label.Y - padding) / cellHeight);
             cy <= (int)((label.Y + label.Height + padding) / cellHeight); cy++)
        {
            if (!cells.TryGetValue((cx, cy), out var bucket))
                continue;

            foreach (var other in bucket)
            {
                if (label.X < other.X + other.Width + padding &&
                    label.X + label.Width + padding > other.X &&
                    label.Y < other.Y + other.Height + padding &&
                    label.Y + label.Height + padding > other.Y)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Stores the label in every cell its unpadded rectangle touches. A label spanning several
    /// cells can therefore be compared more than once.
    /// </summary>
    private void Add(Label label, Dictionary<(int X, int Y), List<Label>> cells)
    {
        _labels.Add(label);
        const float cellWidth = 64f, cellHeight = 32f;
        for (int cx = (int)(label.X / cellWidth);
             cx <= (int)((label.X + label.Width) / cellWidth); cx++)
        for (int cy = (int)(label.Y / cellHeight);
             cy <= (int)((label.Y + label.Height) / cellHeight); cy++)
        {
            if (!cells.TryGetValue((cx, cy), out var bucket))
                cells[(cx, cy)] = bucket = new List<Label>();
            bucket.Add(label);
        }
    }

    public readonly record struct Label(
        uint UID,
        float X,
        float Y,
        float Width,
        float Height,
        float AnchorX,
        float AnchorY)
    {
        /// <summary>
        /// Half-open bounds, so two touching labels never both claim one point.
        /// </summary>
        public bool Contains(float x, float y) =>
            x >= X && x < X + Width && y >= Y && y < Y + Height;
    }

    private readonly record struct Candidate(
        uint UID,
        float X,
        float Y,
        float Width,
        float Height,
        bool Important,
        float IconRadius);

    private static float DistanceSquared(
        Candidate c,
        float x,
        float y) => (c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y);

    /// <summary>
    /// Never below 8 pixels, otherwise 4 pixels beyond the icon radius.
    /// </summary>
    private static float RadiusFor(Candidate c) => Math.Max(8f, c.IconRadius + 4f);
    private static float Square(float value) => value * value;
}

public static class FloorLootPresentation
{
    /// <summary>
    /// Requires left Alt alone, with right Alt, Control, Shift, Tab and Enter all released, and
    /// input accepted.
    /// </summary>
    public static bool InspectHeld(KeyboardState keys, bool acceptsInput) =>
        acceptsInput &&
        keys.IsKeyDown(Keys.LeftAlt) && !keys.IsKeyDown(Keys.RightAlt) &&
        // No modifier/action chord may ambiguously inherit Alt inspection.
        !keys.IsKeyDown(Keys.LeftControl) && !keys.IsKeyDown(Keys.RightControl) &&
        !keys.IsKeyDown(Keys.LeftShift) && !keys.IsKeyDown(Keys.RightShift) &&
        !keys.IsKeyDown(Keys.Tab) && !keys.IsKeyDown(Keys.Enter);

    /// <summary>
    /// Checks run in order: effects are never important, highlighted IDs and IsCps always are, and
    /// other non-items are not. Items then qualify by the three IDs 1088000 to 1088002, a RareItem
    /// type or a gem type; a null type passes neither check. Failing those, an item qualifies if it
    /// has a nonzero equipment slot and either quality of at least 6 or a plus above 0.
    /// </summary>
    public static bool IsImportant(FloorItem item, ISet<uint> highlighted)
    {
        if (item.IsEffect) return false;
        if (highlighted.Contains(item.ItemID) || item.IsCps) return true;
        if (!item.IsItem) return false;

        var type = ItemTypeLoader.GetItemType(item.ItemID);
        if (item.ItemID is >= 1088000 and <= 1088002 ||
            type?.TypeString.Equals("RareItem", StringComparison.OrdinalIgnoreCase) == true ||
            type?.IsGem == true) return true;

        return (ushort)GameItem.GetEquipmentSlot(item.ItemID) != 0 &&
               (item.Quality >= 6 || item.Plus > 0);
    }
}
