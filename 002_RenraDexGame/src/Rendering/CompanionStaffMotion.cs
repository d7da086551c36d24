/*
 * Turns the staff prop into a free-falling object once the character's Death clip passes the
 * release time. TryCreate builds one instance per model and caches it. It samples the left hand's
 * skin matrix at the release time and collects the staff mesh vertices. The constructor fixes the
 * staff's starting orientation, its bounding-box center and the tumbled end orientation. Sample
 * and Apply then replace the prop joint's skin matrix each frame: before release they pass through
 * the held matrix, and afterwards they compute a drifting, dropping, rotating transform kept above
 * the floor.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

/// <summary>Prepared detached-prop sampling for the Qualarex staff.</summary>
public sealed class CompanionStaffMotion
{
    /// <summary>
    /// Death-clip time at which the staff leaves the hand. Before it, Sample returns the held
    /// matrix.
    /// </summary>
    public const float ReleaseSeconds = 0.650f;
    private static readonly ConditionalWeakTable<LoadedModel, CompanionStaffMotion> Shared = new();
    /// <summary>
    /// A copy of the staff vertices, used for the bounding-box center and the per-frame floor test.
    /// </summary>
    private readonly Vector3[] _points;
    private readonly Vector3 _center, _start, _scale;
    private readonly Quaternion _rotation, _endRotation;
    private readonly int _sourceJoint, _propJoint;

    public CompanionStaffMotion(
        Vector3[] points,
        Matrix releaseMatrix,
        int sourceJoint,
        int propJoint)
    {
        // Empty geometry, or a release matrix that cannot be decomposed, throws. The translation
        // is discarded, because the start position is taken from the transformed center instead.
        if (points.Length == 0 || !releaseMatrix.Decompose(out Vector3 scale, out Quaternion rotation, out var _))
            throw new InvalidDataException("Invalid companion staff geometry or transform.");
        _points = (Vector3[])points.Clone();
        _sourceJoint = sourceJoint;
        _propJoint = propJoint;
        _scale = scale;
        _rotation = Quaternion.Normalize(rotation);
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var p in _points)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        // The bounding-box center is the pivot: _start is where it sits in the release pose.
        _center = (min + max) * .5f;
        _start = Vector3.Transform(_center, releaseMatrix);
        var launch = Vector3.Transform(Vector3.Normalize(new(-.169f, .648f, 1.649f)), _rotation);
        var flat = new Vector3(launch.X, 0, launch.Z);
        flat = flat.LengthSquared() < .00001f ? Vector3.UnitZ : Vector3.Normalize(flat);
        // flat is the horizontal part of launch, so their dot is never negative and 1 + cos stays
        // at least 1. The shortest-arc quaternion (cross, 1 + cos) therefore never degenerates. It
        // turns launch onto the ground plane, and _endRotation applies that turn on top of the
        // release rotation.
        float cos = Math.Clamp(Vector3.Dot(launch, flat), -1, 1);
        var align = Quaternion.Normalize(new Quaternion(Vector3.Cross(launch, flat), 1 + cos));
        _endRotation = Quaternion.Normalize(align * _rotation);
    }

    internal static CompanionStaffMotion? TryCreate(LoadedModel model)
    {
        var bones = model.Skeleton!.Bones;
        int prop = bones.FindIndex(b => b.Name == "Qualarex_Staff_Prop");
        // Models without the prop bone get no staff motion. Models with it must also have hand_l
        // and a Death clip, or creation throws.
        if (prop < 0) return null;
        return Shared.GetValue(model, m =>
        {
            int source = m.Skeleton!.Bones.FindIndex(b => b.Name == "hand_l");
            var death = m.Animations.FirstOrDefault(a => a.Name == "Death");
            if (source < 0 || death is null) throw new InvalidDataException("Qualarex staff requires hand_l and Death.");
            var sampler = new SkeletonAnimator(m.Skeleton!);
            CharacterModelManager.ConfigureAnimatorForModel(sampler, m);
            sampler.SetAnimation(death);
            // Normalized release time; for example, a 1.3 s Death clip gives 0.65 / 1.3 = 0.5.
            sampler.SetNormalizedTime(ReleaseSeconds / death.Duration);
            // Gathers vertex positions from every mesh whose source node name starts with the
            // staff prefix (ordinal match). Meshes without source vertices add nothing, and if
            // none are found the constructor throws.
            var points = m.Meshes.Where(mesh => mesh.SourceNodeName?.StartsWith("Qualarex_Staff", StringComparison.Ordinal) == true)
                .SelectMany(mesh => mesh.SourceVertices ?? Array.Empty<VertexPositionNormalTextureSkinned>())
                .Select(v => v.Position).ToArray();
            return new CompanionStaffMotion(points, sampler.SkinMatrices![source], source, prop);
        });
    }

    public Matrix Sample(string state, float time, Matrix held)
    {
        // Only the Death state after release is animated. Every other case returns the held matrix
        // unchanged.
        if (state != "Death" || time <= ReleaseSeconds) return held;
        float age = time - ReleaseSeconds;
        // u ramps over 0.62 s and is smoothstepped; for example, age 0.31 gives u 0.5 and eased
        // 0.5. Horizontal drift grows linearly until 0.75 s, while vertical drop grows with age
        // squared.
        float u = Math.Min(1, age / .62f);
        float eased = u * u * (3 - 2 * u);
        var rotation = Quaternion.Slerp(_rotation, _endRotation, eased);
        var center = _start + new Vector3(.28f * Math.Min(age, .75f), -4.905f * age * age, .10f * Math.Min(age, .75f));
        var m = Matrix.CreateScale(_scale) * Matrix.CreateFromQuaternion(rotation);
        // Sets the translation so the bounding-box center lands on the computed center despite the
        // scale and rotation.
        m.Translation = center - Vector3.Transform(_center, m);
        float floor = float.PositiveInfinity;
        foreach (var p in _points) floor = Math.Min(floor, Vector3.Transform(p, m).Y);
        // Lifts the whole staff so its lowest transformed vertex sits no lower than 0.008.
        if (floor < .008f) m.M42 += .008f - floor;
        return m;
    }

    /// <summary>
    /// Reads the source joint's current skin matrix from the same array, so it must run after the
    /// animator has filled SkinMatrices.
    /// </summary>
    internal void Apply(SkeletonAnimator animator, string state) =>
        animator.SkinMatrices![_propJoint] = Sample(state, animator.AnimationTime, animator.SkinMatrices[_sourceJoint]);
}
