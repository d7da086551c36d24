/*
 * Decides which scene banks and placed prototype models must be loaded, prefetched or kept as a
 * view moves, using axis-aligned boxes only. The constructor turns validated bank and prototype
 * metadata into load entries and turns each placement into a world-space box. SetView must run
 * before Includes, Ready or Next give any positive answer, because each of them returns false or
 * null until a view exists. Each placement shares its prototype's "model:" key, so a prototype is
 * selected when any of its placements is. Every box test first pads the box with Expand to absorb
 * rounding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed class IndependentPalaceSpatialResidency
{
    /// <summary>
    /// PrototypeIndex is the prototype's position in the instance definition and stays -1 for
    /// banks; Vertices is always 0 for models.
    /// </summary>
    internal sealed record Entry(string Key, string Path, string Sha256, Microsoft.Xna.Framework.BoundingBox Bounds, bool Bank, bool Terrain, bool Water, long Vertices, int PrototypeIndex = -1);
    internal sealed record Instance(int Index, string Key, Microsoft.Xna.Framework.BoundingBox Bounds);
    internal readonly List<Entry> Entries = [];
    internal readonly List<Instance> Instances = [];
    /// <summary>
    /// Rebuilt on every SetView that changes the view; a key in Required is also in Prefetch and
    /// Retain, because the footprints are nested.
    /// </summary>
    internal readonly HashSet<string> Required = new(StringComparer.Ordinal), Prefetch = new(StringComparer.Ordinal), Retain = new(StringComparer.Ordinal);
    private Microsoft.Xna.Framework.BoundingBox _required, _prefetch, _retain;
    internal Microsoft.Xna.Framework.BoundingBox WorldBounds { get; private set; }
    internal bool HasView { get; private set; }
    internal IndependentPalaceSpatialResidency(IndependentPalaceMeasuredAssets.SceneDefinition scene, IndependentPalaceMeasuredAssets.InstanceDefinition instances)
    {
        foreach (var bank in scene.Banks)
        {
            if (bank.Bounds is not { } b) throw new InvalidDataException("Spatial banks require bounds.");
            Entries.Add(new("bank:" + bank.Path, bank.Path, bank.Sha256, b, true, bank.Terrain, bank.Water, bank.Vertices));
        }
        var prototypes = new Dictionary<string, IndependentPalaceMeasuredAssets.Prototype>(StringComparer.Ordinal);
        for (int i = 0; i < instances.Prototypes.Count; i++)
        {
            var prototype = instances.Prototypes[i];
            prototypes.Add(prototype.Id, prototype);
            if (prototype.FitBounds is not { } fit || prototype.Bounds is not { } union || fit.Max.Y - fit.Min.Y <= 0.000001f) throw new InvalidDataException("Spatial prototypes require finite fit and union bounds.");
            if (!Contains(union, fit)) throw new InvalidDataException("Prototype union excludes its fit bounds.");
            Entries.Add(new("model:" + prototype.Id, prototype.Path, prototype.Sha256, union, false, false, false, 0, i));
        }
        for (int index = 0; index < instances.Placements.Count; index++)
        {
            var p = instances.Placements[index];
            // The dictionary indexer throws if a placement names a prototype id that was not
            // listed.
            var prototype = prototypes[p.Model];
            var world = IndependentPalaceMeasuredAssets.Fit(prototype.FitBounds!.Value, p);
            // Moves all eight union corners into world space and re-boxes them, so a rotated
            // placement gets a box enclosing the rotated union rather than a rotated box.
            var bounds = Microsoft.Xna.Framework.BoundingBox.CreateFromPoints(prototype.Bounds!.Value.GetCorners().Select(point => Microsoft.Xna.Framework.Vector3.Transform(point, world)).ToArray());
            ValidateBox(bounds);
            Instances.Add(new(index, "model:" + p.Model, bounds));
        }
        bool any = false;
        // With no banks and no placements this stays the default zero box, and WorldBounds becomes
        // a small box around the origin.
        Microsoft.Xna.Framework.BoundingBox all = default;
        // Terrain, water, and visible/inspected placements define the global boundary. Referenced-but-
        // invisible prototypes remain discoverable candidates rather than artificially expanding it.
        foreach (var bounds in Entries.Where(e => e.Bank).Select(e => e.Bounds).Concat(Instances.Select(i => i.Bounds))) { all = any ? Microsoft.Xna.Framework.BoundingBox.CreateMerged(all, bounds) : bounds; any = true; }
        WorldBounds = Expand(all);
    }
    /// <summary>
    /// Returns false without rebuilding when the same three footprints are set again, so callers
    /// can skip reissuing work.
    /// </summary>
    internal bool SetView(Microsoft.Xna.Framework.BoundingBox required, Microsoft.Xna.Framework.BoundingBox prefetch, Microsoft.Xna.Framework.BoundingBox retain)
    {
        ValidateBox(required); ValidateBox(prefetch); ValidateBox(retain);
        // Requires required ⊆ prefetch ⊆ retain on every axis, so anything Required is also
        // prefetched and retained.
        if (!Contains(prefetch, required) || !Contains(retain, prefetch)) throw new InvalidDataException("Streaming footprints must be nested.");
        if (HasView && _required == required && _prefetch == prefetch && _retain == retain) return false;
        _required = required; _prefetch = prefetch; _retain = retain; HasView = true;
        Required.Clear(); Prefetch.Clear(); Retain.Clear();
        // Water banks are passed as global, so they join all three sets whatever their position.
        foreach (var b in Entries.Where(e => e.Bank)) Select(b.Key, b.Bounds, b.Water);
        foreach (var i in Instances) Select(i.Key, i.Bounds, false);
        return true;
    }
    private void Select(string key, Microsoft.Xna.Framework.BoundingBox bounds, bool global)
    {
        var q = Expand(bounds);
        if (global || q.Intersects(_required)) Required.Add(key);
        if (global || q.Intersects(_prefetch)) Prefetch.Add(key);
        if (global || q.Intersects(_retain)) Retain.Add(key);
    }
    internal bool Includes(Instance instance) => HasView && Expand(instance.Bounds).Intersects(_retain);
    internal bool Ready(ISet<string> resident, bool commonReady) => HasView && commonReady && Required.All(resident.Contains);
    /// <summary>
    /// Returns the single best entry to start loading next, skipping resident, pending and
    /// non-prefetched keys.
    /// </summary>
    internal Entry? Next(ISet<string> resident, ISet<string> pending)
    {
        if (!HasView) return null; Entry? best = null; int priority = int.MaxValue;
        foreach (var e in Entries)
        {
            if (resident.Contains(e.Key) || pending.Contains(e.Key) || !Prefetch.Contains(e.Key)) continue;
            // Terrain priority 1, water 0.
            int p = (Required.Contains(e.Key) ? 0 : 4) + (e.Water ? 0 : e.Terrain ? 1 : e.Bank ? 2 : 3);
            // The strict comparison keeps the earlier entry in Entries order on ties, so banks
            // beat models of equal rank. For example, a required terrain bank scores 1 and beats
            // an optional model at 7.
            if (p < priority) { priority = p; best = e; }
        }
        return best;
    }
    /// <summary>
    /// Eviction is refused while an entry is being prepared or uploaded.
    /// </summary>
    internal static bool CanEvict(bool preparing, bool uploading) => !preparing && !uploading;
    /// <summary>
    /// Pads each face by 0.005 plus 1e-5 of the farther corner's distance from the origin. For
    /// example, a box reaching 1000 units out gets 0.005 + 0.01 = 0.015.
    /// </summary>
    internal static Microsoft.Xna.Framework.BoundingBox Expand(Microsoft.Xna.Framework.BoundingBox bounds)
    {
        float size = Math.Max(bounds.Min.Length(), bounds.Max.Length());
        var m = new Microsoft.Xna.Framework.Vector3(0.005f + size * 0.00001f);
        return new(bounds.Min - m, bounds.Max + m);
    }
    internal static bool Contains(Microsoft.Xna.Framework.BoundingBox outer, Microsoft.Xna.Framework.BoundingBox inner) => outer.Min.X <= inner.Min.X && outer.Min.Y <= inner.Min.Y && outer.Min.Z <= inner.Min.Z && outer.Max.X >= inner.Max.X && outer.Max.Y >= inner.Max.Y && outer.Max.Z >= inner.Max.Z;
    /// <summary>
    /// Rejects NaN or infinite corners, inverted axes and any corner more than 2,000,000 units from
    /// the origin.
    /// </summary>
    internal static void ValidateBox(Microsoft.Xna.Framework.BoundingBox box) { if (!IndependentPalaceMeasuredAssets.Finite(box.Min) || !IndependentPalaceMeasuredAssets.Finite(box.Max) || box.Min.X > box.Max.X || box.Min.Y > box.Max.Y || box.Min.Z > box.Max.Z || Math.Max(box.Min.Length(), box.Max.Length()) > 2_000_000f) throw new InvalidDataException("Invalid finite spatial bounds."); }
    /// <summary>
    /// Declared and imported boxes must each contain the other once padded, so they may differ only
    /// by the Expand tolerance.
    /// </summary>
    internal static void ValidateBounds(Microsoft.Xna.Framework.BoundingBox declared, Microsoft.Xna.Framework.BoundingBox actual, string path) { ValidateBox(declared); ValidateBox(actual); if (!Contains(Expand(declared), actual) || !Contains(Expand(actual), declared)) throw new InvalidDataException("Imported bounds differ from spatial admission metadata: " + path); }
    /// <summary>
    /// Builds the fit transform for one placement with a zero vector, 1 and 0 from both the
    /// declared and the imported fit box. It then requires every union corner to land in the same
    /// place under both, within 5e-5 plus 1e-6 of the corner's distance from the origin.
    /// </summary>
    internal static void ValidateFit(Microsoft.Xna.Framework.BoundingBox declared, Microsoft.Xna.Framework.BoundingBox actual, Microsoft.Xna.Framework.BoundingBox union, string path)
    {
        ValidateBounds(declared, actual, path + " fit"); var p = new IndependentPalaceMeasuredAssets.PlacementDefinition("", Microsoft.Xna.Framework.Vector3.Zero, 1, 0);
        var declaredTransform = IndependentPalaceMeasuredAssets.Fit(declared, p); var actualTransform = IndependentPalaceMeasuredAssets.Fit(actual, p);
        // Proves the recorded fit describes the imported admission coordinates instead of silently expanding or skewing them.
        foreach (var c in union.GetCorners()) { var d = Microsoft.Xna.Framework.Vector3.Transform(c, declaredTransform); var a = Microsoft.Xna.Framework.Vector3.Transform(c, actualTransform); if (Microsoft.Xna.Framework.Vector3.Distance(d, a) > 0.00005f + Math.Max(d.Length(), a.Length()) * 0.000001f) throw new InvalidDataException("Prototype fit metadata changes the placement transform: " + path); }
    }
}
/// <summary>
/// Frustum test for static geometry with a fixed 0.001 padding, unlike the size-scaled padding of
/// Expand.
/// </summary>
internal static class IndependentPalaceStaticVisibility
{
    internal const float NumericalMargin = 0.001f;
    internal static bool Intersects(Microsoft.Xna.Framework.BoundingBox bounds, Microsoft.Xna.Framework.BoundingFrustum frustum) { var margin = new Microsoft.Xna.Framework.Vector3(NumericalMargin); return frustum.Intersects(new Microsoft.Xna.Framework.BoundingBox(bounds.Min - margin, bounds.Max + margin)); }
}
