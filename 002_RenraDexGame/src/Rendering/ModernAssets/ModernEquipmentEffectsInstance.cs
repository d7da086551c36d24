using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Turns equipment effect definitions into per-frame output for one body: emissive mesh tints,
/// budgeted point lights and ribbon trails that follow the body's animation, its action sequence
/// and the viewer's distance.
/// </summary>
public sealed class ModernEquipmentEffectsInstance : IDisposable
{
    private readonly LoadedModel _body;
    private readonly ModernEquipmentPackage[] _owners;
    private readonly ModernEquipmentEffectsBudget _budget;
    private readonly Action<ModernEquipmentEffectsInstance> _release;
    private readonly Emission[] _emissions;
    private readonly Light[] _lights;
    private readonly Trail[] _trails;
    private bool _disposed, _seen, _blockedSequence;
    private ulong _sequence; private double _maximumPhase; private string _action;
    private Vector3 _previousPosition;
    private readonly List<ModernEquipmentEmissionOutput> _output = new();
    public IReadOnlyList<ModernEquipmentEmissionOutput> Emissions { get; }
    public IReadOnlyList<ModernEquipmentTrailGeometry> Trails { get; }
    public bool IsDisposed => _disposed;
    internal ModernEquipmentEffectsInstance(LoadedModel body, IReadOnlyList<ModernEquipmentPackage> owners, IReadOnlyList<ModernEquipmentRigidGroup> groups, ModernEquipmentEffectsBudget budget, Action<ModernEquipmentEffectsInstance> release)
    {
        // Owners without an effects definition are dropped here, so every later loop over _owners
        // can dereference Effects safely.
        _body = body; _owners = owners.Where(o => o.Effects is not null).ToArray(); _budget = budget ?? throw new ArgumentNullException(nameof(budget)); _release = release;
        var emissions = new List<Emission>(); var lights = new List<Light>(); var trails = new List<Trail>();
        foreach (var owner in _owners)
        {
            var definition = owner.Effects!;
            // Groups are bucketed by attachment slot, so a package worn in two slots gets separate
            // anchors, emissions, lights and trails for each slot.
            foreach (var grouping in groups.Where(g => g.PackageId == owner.Id).GroupBy(g => g.AttachmentSlot))
            {
                var anchors = new Dictionary<string, Anchor>(StringComparer.Ordinal);
                foreach (var anchor in definition.Anchors)
                {
                    var group = grouping.FirstOrDefault(g => g.ComponentId == anchor.Component);
                    // Dictionary.Add throws if a definition repeats an anchor id within one slot;
                    // anchors whose component has no group in this slot are skipped.
                    if (group != null) anchors.Add(anchor.Id, new(group, Vector(anchor.Position)));
                }
                foreach (var emission in definition.Emissions)
                {
                    var group = grouping.FirstOrDefault(g => g.ComponentId == emission.Component);
                    if (group == null) continue;
                    // Only primitives named by the emission's selectors are tinted; an emission
                    // whose selectors match nothing still gets an entry with an empty mesh array.
                    var meshes = group.Meshes.Where(m => emission.Meshes.Contains(new ModernPrimitiveSelector(m.SourceNodeName, m.PrimitiveIndex))).ToArray();
                    emissions.Add(new(emission, meshes, group));
                }
                foreach (var light in definition.Lights)
                    if (anchors.TryGetValue(light.Anchor, out var anchor)) lights.Add(new(light, anchor));
                foreach (var trail in definition.Trails)
                    if (anchors.TryGetValue(trail.BaseAnchor, out var baseAnchor) && anchors.TryGetValue(trail.TipAnchor, out var tipAnchor))
                        trails.Add(new() { Definition = trail, Base = baseAnchor, Tip = tipAnchor });
            }
        }
        _emissions = emissions.ToArray(); _lights = lights.ToArray(); _trails = trails.ToArray();
        // Trails exposes each trail's Geometry object, which Build later refills in place, so
        // callers can keep this list across frames.
        Emissions = _output.AsReadOnly(); Trails = Array.AsReadOnly(_trails.Select(t => t.Geometry).ToArray());
    }
    /// <summary>
    /// Maps rule activation keys to manifest action names; "die" becomes "Death", and unknown keys
    /// pass through unchanged.
    /// </summary>
    internal static string ActionName(string activation) => activation switch { "idle"=>"Idle","walk"=>"Walk","run"=>"Run","attack"=>"Attack","hurt"=>"Hurt","jump"=>"Jump","die"=>"Death",_=>activation };
    internal static void ValidateBody(ModernEquipmentEffectsDefinition definition, LoadedModel body)
    {
        // Every emission, light and trail rule except "equipped" must name an action whose bound
        // clip exists on the body, or the definition is rejected.
        foreach (var rule in definition.Emissions.Select(e=>e.Rule).Concat(definition.Lights.Select(e=>e.Rule)).Concat(definition.Trails.Select(e=>e.Rule)))
        {
            if (rule.Activation == "equipped") continue;
            if (!body.ModernManifest.Animations.TryGetValue(ActionName(rule.Activation), out var binding) || !body.Animations.Any(c=>c.Name == binding.Clip)) throw new InvalidDataException("Equipment effect references an unavailable body action.");
        }
    }
    public void Advance(SkeletonAnimator animator, Matrix world, float deltaTime, ModernEquipmentEffectsContext context)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The animator must drive this instance's own skeleton, and its current clip must belong
        // to the bound body.
        if (!ReferenceEquals(animator.Skeleton, _body.Skeleton) || animator.CurrentAnimation is { } animationCheck && !_body.Animations.Contains(animationCheck)) throw new InvalidDataException("Equipment effects require the bound body's animator and actual clip.");
        ModernEquipmentRigBinding.RequireAffine(world);
        if (!float.IsFinite(deltaTime) || deltaTime < 0 || !float.IsFinite(context.DistanceMeters) || context.DistanceMeters < 0 || string.IsNullOrEmpty(context.Action) || context.ActionSequence == 0) throw new ArgumentException("Invalid effect frame context.");
        foreach (var owner in _owners) owner.ThrowIfDisposed();
        _output.Clear();
        var binding = _body.ModernManifest.Animations.TryGetValue(context.Action, out var b) ? b : null;
        // The frame counts as valid only when the requested action is bound and the animator plays
        // that clip with the manifest's looping mode; a looping override counts as the looping
        // mode.
        bool valid = binding is not null && animator.CurrentAnimation is {} c && c.Name == binding.Clip && (animator.LoopingOverride ?? c.IsLooping) == binding.Loop;
        bool rewind = _seen && context.ActionSequence < _sequence;
        // On an invalid action or a sequence that went backwards, trails and lights are released
        // and the output stays empty; the sequence state is left as it was.
        if (!valid || rewind) { ClearTrails(); foreach (var light in _lights) _budget.ReleaseLight(light); return; }
        // Phase is normalized clip time, so 0.5 on a two-second clip means one second in; a
        // zero-length or missing clip gives 0.
        var current = animator.CurrentAnimation; double phase = current is { Duration: > 0 } ? animator.AnimationTime / current.Duration : 0;
        // Distance is capped per kind by the limit argument: 40 for emissions, 15 for lights, 25
        // for trails. An action rule fires only while the phase lies in [Start, End).
        bool Active(ModernEquipmentEffectRule rule, float limit) => context.DistanceMeters <= Math.Min(rule.MaxDistance, limit) && !_blockedSequence && !animator.IsPoseTransitioning && (rule.Activation == "equipped" || (valid && !_blockedSequence && ActionName(rule.Activation) == context.Action && phase >= rule.Start && phase < rule.End));
        bool newSequence = !_seen || context.ActionSequence > _sequence;
        // Moving more than 2 units between frames (squared distance above 4), a step over 0.25 s,
        // a pose blend or a rewind all break trail continuity.
        bool discontinuity = _seen && Vector3.DistanceSquared(_previousPosition, world.Translation) > 4 || deltaTime > .25f || animator.IsPoseTransitioning || rewind;
        // A higher sequence number resets the tracking state. A different action under the same
        // sequence blocks effects until the next sequence.
        if (newSequence) { ClearTrails(); _sequence = context.ActionSequence; _action = context.Action; _maximumPhase = phase; _blockedSequence = false; }
        else if (_action != context.Action) { ClearTrails(); _blockedSequence = true; }
        else if (phase + .00001 < _maximumPhase) { ClearTrails(); if (binding?.Loop != true) _blockedSequence = true; else _maximumPhase = phase; }
        // Only ClearTrails depends on discontinuity; the phase high-water mark, the position and
        // the seen flag update on every frame that gets this far.
        if (discontinuity) ClearTrails(); _maximumPhase = Math.Max(_maximumPhase, phase); _previousPosition = world.Translation; _seen = true;
        foreach (var emission in _emissions) if (Active(emission.Definition.Rule, 40)) foreach (var mesh in emission.Meshes) _output.Add(new(mesh, Vector(emission.Definition.Rule.Color) * emission.Definition.Rule.Intensity) { Group = emission.Group });
        // A light keeps its budget slot only while high quality is on and its rule is active;
        // otherwise the slot is released every frame.
        foreach (var light in _lights) if (context.HighQuality && Active(light.Definition.Rule, 15)) _budget.SetLight(light, new(light.Anchor.World(animator,world), Vector(light.Definition.Rule.Color) * light.Definition.Rule.Intensity, light.Definition.Radius)); else _budget.ReleaseLight(light);
        foreach (var trail in _trails)
        {
            bool publish = context.HighQuality && context.DistanceMeters <= Math.Min(trail.Definition.Rule.MaxDistance, 25) && !animator.IsPoseTransitioning && !rewind;
            if (!publish) { trail.Clear(); _budget.ReleaseTrail(trail); continue; }
            // Samples age even when nothing new is added, so a stopped trail fades out and then
            // empties.
            trail.Age(deltaTime);
            // A new streak starts from empty so it never joins the previous one. With no budget
            // slot available the trail stops emitting but keeps fading.
            if (Active(trail.Definition.Rule,25) && !discontinuity && _budget.AcquireTrail(trail)) { if (!trail.Emitting) trail.Clear(); trail.Add(trail.Base.World(animator,world), trail.Tip.World(animator,world)); trail.Emitting = true; }
            else trail.Emitting = false;
            // An empty trail gives its budget slot back.
            trail.Build(); if (trail.Count == 0) _budget.ReleaseTrail(trail);
        }
    }
    private void ClearTrails() { foreach (var trail in _trails) { trail.Clear(); _budget.ReleaseTrail(trail); } }
    private static Vector3 Vector(IReadOnlyList<float> values) => new(values[0], values[1], values[2]);
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; ClearTrails(); foreach (var light in _lights) _budget.ReleaseLight(light); _output.Clear(); _release(this);
    }
    /// <summary>
    /// The anchor's local position is carried through its rigid group's current world transform.
    /// </summary>
    private sealed record Anchor(ModernEquipmentRigidGroup Group, Vector3 Position) { internal Vector3 World(SkeletonAnimator a, Matrix w) => Vector3.Transform(Position, Group.GetWorldTransform(a,w)); }
    private sealed record Emission(ModernEquipmentEmission Definition, LoadedMesh[] Meshes, ModernEquipmentRigidGroup Group);
    private sealed record Light(ModernEquipmentLight Definition, Anchor Anchor);
    private readonly record struct Sample(Vector3 Base, Vector3 Tip, float Age);
    private sealed class Trail
    {
        /// <summary>
        /// Samples holds at most 32 entries, oldest first, with the live count in Count.
        /// </summary>
        internal required ModernEquipmentTrail Definition; internal required Anchor Base, Tip; internal readonly Sample[] Samples=new Sample[32]; internal int Count; internal readonly ModernEquipmentTrailGeometry Geometry=new(); internal bool Emitting;
        internal void Clear() { Count=0; Geometry.VertexCount=0; Emitting=false; }
        /// <summary>
        /// Compacts in place and keeps order. Samples reaching Lifetime are removed.
        /// </summary>
        internal void Age(float dt){ int n=0; for(int i=0;i<Count;i++){var s=Samples[i] with { Age=Samples[i].Age+dt }; if(s.Age<Definition.Lifetime) Samples[n++]=s;} Count=n; }
        internal void Add(Vector3 b, Vector3 t)
        {
            // A jump over 2 units in either endpoint restarts the ribbon so it does not stretch
            // across the gap.
            if (Count > 0 && (Vector3.DistanceSquared(Samples[Count-1].Tip,t) > 4 || Vector3.DistanceSquared(Samples[Count-1].Base,b) > 4)) Clear();
            // When full, the oldest sample is shifted out, keeping the newest 32.
            if (Count == 32) { Array.Copy(Samples,1,Samples,0,31); Count=31; }
            Samples[Count++] = new(b,t,0);
        }
        internal void Build()
        {
            Geometry.VertexCount=0; var tint=Vector(Definition.Rule.Color)*Definition.Rule.Intensity;
            // Color fades linearly with age and is clamped to 0..1. A tint of (2,1,0.5) at half
            // lifetime gives (1,0.5,0.25).
            Color Tint(float age) => new(Vector3.Clamp(tint*(1-age/Definition.Lifetime),Vector3.Zero,Vector3.One));
            // Each pair of neighboring samples makes a quad of two triangles (6 vertices), so 32
            // samples give 186 vertices.
            for (int i=1;i<Count;i++)
            {
                Sample older=Samples[i-1], newer=Samples[i]; Color c0=Tint(older.Age), c1=Tint(newer.Age);
                var v=Geometry.Vertices; int o=Geometry.VertexCount;
                v[o]=new(older.Base,c0); v[o+1]=new(older.Tip,c0); v[o+2]=new(newer.Tip,c1);
                v[o+3]=new(older.Base,c0); v[o+4]=new(newer.Tip,c1); v[o+5]=new(newer.Base,c1); Geometry.VertexCount+=6;
            }
        }
    }
}
