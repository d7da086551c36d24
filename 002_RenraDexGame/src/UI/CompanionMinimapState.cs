/*
 * Gathers the companions that belong to an owner on the current map into a marker list, and
 * projects map points onto a minimap. Update rebuilds the list on each call, using IsOwned as the
 * filter. Project stands apart and maps a source-space point into display space, pinning points
 * outside the source to an 8-pixel inset border along the ray from the owner.
 */
using RenraDex.Core.Models.Entities;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.UI;

public readonly record struct CompanionMapProjection(Vector2 Position, bool AtEdge, float Angle);

public sealed class CompanionMinimapState
{
    private readonly List<CompanionMapMarker> _markers = [];

    public IReadOnlyList<CompanionMapMarker> Markers => _markers;

    /// <summary>
    /// A companion counts only if its civilian state is loaded, its master UID matches the owner,
    /// both are on the owner's nonzero map, and it is not the owner itself.
    /// </summary>
    public static bool IsOwned(Player? companion, Player? owner) =>
        owner is not null
        && owner.UID > 0
        && owner.MapID > 0
        && companion is not null
        && companion.UID != owner.UID
        && companion.IsCompanion
        && companion.CivilianStateLoaded
        && companion.CivilianMasterUID == owner.UID
        && companion.MapID == owner.MapID;

    public void Update(IEnumerable<Player> players, Player? owner, uint mapId)
    {
        // Clearing first means an invalid owner or a map mismatch leaves an empty list rather than
        // stale markers.
        _markers.Clear();
        if (owner is null || mapId == 0 || owner.MapID != mapId)
            return;
        foreach (Player candidate in players)
        {
            if (!IsOwned(candidate, owner))
                continue;
            _markers.Add(new CompanionMapMarker(
                candidate.UID,
                candidate.Name,
                new Vector2(candidate.X, candidate.Y)));
        }
    }

    public void Clear() => _markers.Clear();

    public static CompanionMapProjection? Project(
        Vector2 targetRt,
        Vector2 ownerRt,
        Rectangle source,
        Rectangle display)
    {
        // A display of 16 pixels or less leaves no room inside the 8-pixel inset, and non-finite
        // input would corrupt the ray math, so both return null.
        if (source.Width <= 0 || source.Height <= 0 ||
            display.Width <= 16 || display.Height <= 16 ||
            !float.IsFinite(targetRt.X) || !float.IsFinite(targetRt.Y) ||
            !float.IsFinite(ownerRt.X) || !float.IsFinite(ownerRt.Y))
            return null;

        Vector2 ToDisplay(Vector2 p) => new(
            display.X + (p.X - source.X) * display.Width / source.Width,
            display.Y + (p.Y - source.Y) * display.Height / source.Height);

        Vector2 min = new(display.Left + 8, display.Top + 8);
        Vector2 max = new(display.Right - 8, display.Bottom - 8);
        Vector2 target = ToDisplay(targetRt);
        Vector2 owner = Vector2.Clamp(ToDisplay(ownerRt), min, max);
        Vector2 direction = target - owner;
        bool inside = targetRt.X >= source.Left && targetRt.X <= source.Right &&
                      targetRt.Y >= source.Top && targetRt.Y <= source.Bottom;
        if (inside)
            return new CompanionMapProjection(Vector2.Clamp(target, min, max), false, 0);
        // The ratio shrinks to the first inset border the owner-to-target ray hits. With display
        // 0..100, owner (50,50) and target (150,50), direction is (100,0) and the ratio is
        // (92-50)/100 = 0.42, giving position (92,50) at angle 0.
        float travelRatio = 1;
        if (direction.X > 0) travelRatio = MathF.Min(travelRatio, (max.X - owner.X) / direction.X);
        else if (direction.X < 0) travelRatio = MathF.Min(travelRatio, (min.X - owner.X) / direction.X);
        if (direction.Y > 0) travelRatio = MathF.Min(travelRatio, (max.Y - owner.Y) / direction.Y);
        else if (direction.Y < 0) travelRatio = MathF.Min(travelRatio, (min.Y - owner.Y) / direction.Y);
        return new CompanionMapProjection(
            Vector2.Clamp(
                owner + direction * Math.Clamp(travelRatio, 0, 1),
                min,
                max),
            true,
            MathF.Atan2(direction.Y, direction.X));
    }
}
