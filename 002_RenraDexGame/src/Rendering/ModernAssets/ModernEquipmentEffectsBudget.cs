/*
 * Limits how many owners may hold a point light and a trail at the same time, and keeps a
 * read-only list of the current lights that is rebuilt whenever the light set changes.
 */
using System;
using System.Collections.Generic;

namespace RenraDex.Game.Rendering.ModernAssets;

public sealed class ModernEquipmentEffectsBudget
{
    private readonly int _maximumLights;
    private readonly int _maximumTrails;
    /// <summary>
    /// Keyed by reference identity, so two owners that compare equal still take separate light
    /// slots.
    /// </summary>
    private readonly Dictionary<object, ModernEquipmentPointLight> _lights =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object> _trails = new();
    private readonly List<ModernEquipmentPointLight> _view = new(4);

    public ModernEquipmentEffectsBudget(int maximumLights = 4,
        int maximumTrails = 16)
    {
        // Zero is allowed and turns that effect off entirely.
        if (maximumLights is < 0 or > 4 ||
            maximumTrails is < 0 or > 16)
        {
            throw new ArgumentOutOfRangeException();
        }

        _maximumLights = maximumLights;
        _maximumTrails = maximumTrails;
        // The wrapper shows later changes to the list, so callers can keep this reference.
        Lights = _view.AsReadOnly();
    }

    public IReadOnlyList<ModernEquipmentPointLight> Lights { get; }
    public int ActiveTrails => _trails.Count;

    internal bool SetLight(object owner, ModernEquipmentPointLight light)
    {
        // An owner that already holds a light can replace it even when the budget is full; with
        // four lights held, a fifth owner is refused.
        if (!_lights.ContainsKey(owner) && _lights.Count >= _maximumLights)
        {
            return false;
        }

        _lights[owner] = light;
        Refresh();
        return true;
    }

    internal void ReleaseLight(object owner)
    {
        if (_lights.Remove(owner)) Refresh();
    }

    private void Refresh()
    {
        _view.Clear();
        foreach (var light in _lights.Values) _view.Add(light);
    }

    internal bool AcquireTrail(object owner)
    {
        // Acquiring again for an owner that already holds a trail returns true without using
        // another slot.
        return _trails.Contains(owner) || _trails.Count < _maximumTrails && _trails.Add(owner);
    }

    internal void ReleaseTrail(object owner)
    {
        _trails.Remove(owner);
    }
}
