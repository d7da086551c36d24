using RenraDex.Core.Maps;
using RenraDex.Game.Maps;

namespace RenraDex.Game.Audio;

/// <summary>
/// Reconciles the sounds of the configured map sound regions each tick.
///
/// The controller polls the map and owns at most one looping handle per in-zone region.
/// Playback goes through <see cref="SoundManager.EnsureLocalizedSound"/> and
/// <see cref="SoundManager.StopLocalizedSound"/>, so this class only computes volume
/// and never touches SoundEffectInstance directly.
/// </summary>
public class MapSoundController
{
    private readonly MapLoader _mapLoader;
    private int _lastMapId = -1;
    private readonly HashSet<int> _activeRegionIndices = new();

    public MapSoundController(MapLoader mapLoader)
    {
        _mapLoader = mapLoader;
    }

    /// <summary>Per-frame reconcile.</summary>
    public void Update(int playerX, int playerY)
    {
        MapData? map = _mapLoader.CurrentMap;
        int mapId = _mapLoader.CurrentMapId;

        // A map change stops handles under the old id before _lastMapId moves on, since the stop
        // keys are built from _lastMapId.
        if (mapId != _lastMapId)
        {
            StopAll();
            _lastMapId = mapId;
        }

        if (map == null)
        {
            StopAll();
            return;
        }

        List<SoundRegion> regions = map.Sounds.Regions;
        if (regions.Count == 0)
        {
            StopAll();
            return;
        }

        for (int i = 0; i < regions.Count; i++)
        {
            SoundRegion region = regions[i];

            // A region with no sound or no radius can never be audible, so any handle it held is
            // released.
            if (string.IsNullOrEmpty(region.SoundId) || region.Radius <= 0)
            {
                StopRegion(i);
                continue;
            }

            int dx = region.X - playerX;
            int dy = region.Y - playerY;
            float distance = MathF.Sqrt((dx * dx) + (dy * dy));
            float volume = ComputeVolume(distance, region.InnerRadius, region.Radius, region.Volume);
            string key = KeyFor(mapId, i);

            // Leaving the radius drops the handle instead of keeping a silent loop alive.
            if (volume <= 0f)
            {
                StopRegion(i);
                continue;
            }

            _activeRegionIndices.Add(i);
            SoundManager.Instance.EnsureLocalizedSound(key, region.SoundId, volume, region.Loop);
        }

        // When the region list shrinks, indices past its end are never visited by the loop, so
        // they are stopped here.
        if (_activeRegionIndices.Count > 0)
        {
            // Iterates a copy because StopRegion removes from the set being walked.
            foreach (int idx in _activeRegionIndices.ToArray())
            {
                if (idx >= regions.Count)
                    StopRegion(idx);
            }
        }
    }

    /// <summary>Stop every region handle this controller owns (called on map change / leave).</summary>
    public void StopAll()
    {
        foreach (int idx in _activeRegionIndices)
            SoundManager.Instance.StopLocalizedSound(KeyFor(_lastMapId, idx));
        _activeRegionIndices.Clear();
    }

    private void StopRegion(int regionIndex)
    {
        // Only indices this controller started are stopped; others are ignored.
        if (!_activeRegionIndices.Remove(regionIndex)) return;
        SoundManager.Instance.StopLocalizedSound(KeyFor(_lastMapId, regionIndex));
    }

    /// <summary>Volume uses the configured outer Radius curve; InnerRadius is the near plateau.</summary>
    private static float ComputeVolume(float distance, int innerRadius, int outerRadius, float baseVolume)
    {
        if (outerRadius <= 0) return 0f;
        // Keeps the fade span at least 1 so the division below never hits zero; for example inner
        // 50, outer 50 becomes inner 49.
        if (innerRadius >= outerRadius) innerRadius = outerRadius - 1;
        if (innerRadius < 0) innerRadius = 0;

        if (distance <= innerRadius) return Math.Clamp(baseVolume, 0f, 1f);
        if (distance >= outerRadius) return 0f;

        // Linear falloff from full at the plateau edge to zero at the outer radius; for example
        // inner 10, outer 30, distance 20 gives t = 0.5.
        float t = 1f - ((distance - innerRadius) / (outerRadius - innerRadius));
        return Math.Clamp(baseVolume, 0f, 1f) * t;
    }

    private static string KeyFor(int mapId, int regionIndex) => $"map_{mapId}_sound_{regionIndex}";
}
