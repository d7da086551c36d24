/*
 * Turns a JSON surface-layer description into a split of cloth vertices into fixed vertices,
 * followers tied to three owner vertices by barycentric weights, and the remaining direct
 * vertices. It then moves followers after their owners are corrected, and projects direct vertices
 * onto a contact surface. ClothSurfaceInitialization grows the contact margin over MarginSteps
 * solver steps. It then steps the solver along a skeleton pose path from bind pose to the current
 * pose, blending targets and capsules, validating every step and committing surface state after
 * each one.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal sealed class ClothSurfaceFineBinding
{
    /// <summary>
    /// Set for "paired-displacement-v1". It makes TransportFollowers add owner displacements
    /// instead of carrying the follower through a rotated owner frame.
    /// </summary>
    private readonly bool displacementOnly;

    /// <summary>
    /// Has one entry per cloth vertex, so TransportFollowers also uses its length as the expected
    /// buffer size.
    /// </summary>
    internal bool[] FixedVertices { get; }
    /// <summary>
    /// Holds, in ascending order, every vertex that is neither fixed nor a follower.
    /// </summary>
    internal int[] DirectVertices { get; }
    internal Follower[] Followers { get; }

    private ClothSurfaceFineBinding(bool[] fixedVertices, int[] direct, Follower[] followers, bool displacementOnly)
    {
        FixedVertices = fixedVertices;
        DirectVertices = direct;
        Followers = followers;
        this.displacementOnly = displacementOnly;
    }

    /// <summary>
    /// Weights are renormalized by Parse so they sum to one in double precision before being stored
    /// as floats.
    /// </summary>
    internal readonly record struct Follower(int Vertex, int A, int B, int C, Vector3 Weights);

    /// <summary>
    /// Throws InvalidDataException on any malformed input. Each vertex may be claimed at most once,
    /// by either the fixed list or the follower list, and count must be at least 1.
    /// </summary>
    internal static ClothSurfaceFineBinding Parse(JsonElement value, int count)
    {
        // Requires exactly these three properties, with no extras and no repeats.
        Fields(value, "mode", "fixedVertices", "followers");
        if (count < 1 || value.GetProperty("mode").ValueKind != JsonValueKind.String)
        {
            throw Invalid("Unsupported surface layer mode");
        }
        var mode = value.GetProperty("mode").GetString();
        if (mode != "paired-offset-v1" && mode != "paired-displacement-v1")
        {
            throw Invalid("Unsupported surface layer mode");
        }
        var fixedArray = value.GetProperty("fixedVertices");
        var followerArray = value.GetProperty("followers");
        // An array longer than count would have to repeat a vertex, so it is rejected before any
        // index is read.
        if (fixedArray.ValueKind != JsonValueKind.Array ||
            followerArray.ValueKind != JsonValueKind.Array ||
            fixedArray.GetArrayLength() > count ||
            followerArray.GetArrayLength() > count)
        {
            throw Invalid("Invalid surface layer counts");
        }
        var fixedMask = new bool[count];
        // Shared by the fixed and follower loops, so a vertex listed in both is rejected as a
        // duplicate.
        var claimed = new bool[count];
        var followers = new Follower[followerArray.GetArrayLength()];
        foreach (var index in fixedArray.EnumerateArray())
        {
            var vertex = Index(index, count);
            if (claimed[vertex]) throw Invalid("Duplicate surface layer vertex");
            claimed[vertex] = true;
            fixedMask[vertex] = true;
        }
        var written = 0;
        foreach (var item in followerArray.EnumerateArray())
        {
            Fields(item, "vertex", "owners", "weights");
            var vertex = Index(item.GetProperty("vertex"), count);
            if (claimed[vertex]) throw Invalid("Duplicate or fixed surface follower");
            claimed[vertex] = true;
            var owners = item.GetProperty("owners");
            var weights = item.GetProperty("weights");
            if (owners.ValueKind != JsonValueKind.Array || owners.GetArrayLength() != 3 ||
                weights.ValueKind != JsonValueKind.Array || weights.GetArrayLength() != 3)
            {
                throw Invalid("A surface follower requires three owners and weights");
            }
            var a = Index(owners[0], count);
            var b = Index(owners[1], count);
            var c = Index(owners[2], count);
            if (a == b || b == c || a == c) throw Invalid("Repeated surface triangle owner");
            var declared = new Vector3(Weight(weights[0]), Weight(weights[1]), Weight(weights[2]));
            // Summed in double with a 1e-5 tolerance and then divided out. For example, 0.3, 0.3
            // and 0.40000 pass and are scaled to sum closer to one, while 0.3, 0.3 and 0.5 fail.
            var sum = (double)declared.X + declared.Y + declared.Z;
            if (Math.Abs(sum - 1d) > 0.00001d) throw Invalid("Surface owner weights must sum to one");
            declared = new((float)(declared.X / sum), (float)(declared.Y / sum), (float)(declared.Z / sum));
            followers[written++] = new Follower(vertex, a, b, c, declared);
        }
        // Built only after every follower is read, so an owner that is declared as a follower
        // later in the array is still caught.
        var followerMask = new bool[count];
        foreach (var follower in followers) followerMask[follower.Vertex] = true;
        // Owners may be fixed or direct but never followers. Each follower therefore reads only
        // positions that TransportFollowers does not write, so the follower order does not matter.
        foreach (var follower in followers)
        {
            if (followerMask[follower.A] || followerMask[follower.B] || followerMask[follower.C])
                throw Invalid("Surface followers must refer directly to exterior vertices");
        }
        var direct = Enumerable.Range(0, count).Where(i => !claimed[i]).ToArray();
        return new(fixedMask, direct, followers, mode == "paired-displacement-v1");
    }

    /// <summary>
    /// Expects corrected to already hold corrected owner positions. It overwrites only the follower
    /// entries of corrected and normals and leaves every other entry as it is. All four spans must
    /// match the vertex count.
    /// </summary>
    internal void TransportFollowers(ReadOnlySpan<Vector3> raw, ReadOnlySpan<Vector3> rawNormals, Span<Vector3> corrected, Span<Vector3> normals)
    {
        if (raw.Length != FixedVertices.Length || rawNormals.Length != raw.Length || corrected.Length != raw.Length || normals.Length != raw.Length)
            throw new ArgumentException("Surface layer buffers do not match");
        foreach (var follower in Followers)
        {
            if (displacementOnly)
            {
                // Displacement mode moves the follower by the weighted owner displacements and
                // keeps its raw normal. With weights (0.5, 0.5, 0), da = (0, 0.01, 0) and db = (0,
                // 0.02, 0), the follower moves by (0, 0.015, 0).
                var da = corrected[follower.A] - raw[follower.A];
                var db = corrected[follower.B] - raw[follower.B];
                var dc = corrected[follower.C] - raw[follower.C];
                if (!Finite(da) || !Finite(db) || !Finite(dc))
                    throw new ClothContactRejectedException("Nonfinite surface layer owner displacement");
                var sum = da * follower.Weights.X + db * follower.Weights.Y + dc * follower.Weights.Z;
                // When no owner moved, the raw position is copied directly rather than added to a
                // zero sum.
                corrected[follower.Vertex] = da == Vector3.Zero && db == Vector3.Zero && dc == Vector3.Zero ? raw[follower.Vertex] : raw[follower.Vertex] + sum;
                normals[follower.Vertex] = rawNormals[follower.Vertex];
                if (!Finite(corrected[follower.Vertex]) || !Finite(normals[follower.Vertex]))
                    throw new ClothContactRejectedException("Nonfinite surface layer transfer");
                continue;
            }
            // Built before the unchanged check, so a degenerate raw owner triangle throws even
            // when nothing moved.
            Frame(raw[follower.A], raw[follower.B], raw[follower.C], out var ae, out var an, out var at);
            if (raw[follower.A] == corrected[follower.A] && raw[follower.B] == corrected[follower.B] && raw[follower.C] == corrected[follower.C])
            {
                corrected[follower.Vertex] = raw[follower.Vertex];
                normals[follower.Vertex] = rawNormals[follower.Vertex];
                continue;
            }
            Frame(corrected[follower.A], corrected[follower.B], corrected[follower.C], out var ce, out var cn, out var ct);
            // The offset o is measured from the weighted point on the raw triangle and expressed
            // in the raw frame. It is then rebuilt in the corrected frame around the corrected
            // weighted point, so the follower keeps its position relative to a moved and rotated
            // triangle.
            var ao = raw[follower.A] * follower.Weights.X + raw[follower.B] * follower.Weights.Y + raw[follower.C] * follower.Weights.Z;
            var co = corrected[follower.A] * follower.Weights.X + corrected[follower.B] * follower.Weights.Y + corrected[follower.C] * follower.Weights.Z;
            var o = raw[follower.Vertex] - ao;
            var n = rawNormals[follower.Vertex];
            corrected[follower.Vertex] = co + ce * Vector3.Dot(o, ae) + cn * Vector3.Dot(o, an) + ct * Vector3.Dot(o, at);
            // The normal is rotated by the same change of frame. Both frames are orthonormal, so
            // its length is kept up to rounding and it is not renormalized.
            normals[follower.Vertex] = ce * Vector3.Dot(n, ae) + cn * Vector3.Dot(n, an) + ct * Vector3.Dot(n, at);
            if (!Finite(corrected[follower.Vertex]) || !Finite(normals[follower.Vertex]))
                throw new ClothContactRejectedException("Nonfinite surface layer transfer");
        }
    }

    /// <summary>
    /// Maps each direct vertex into contact space, projects it against the surface with the floor,
    /// and maps it back. Returns how many vertices moved and the largest move. Positions are
    /// written in place, so a throw leaves the vertices handled before it already moved.
    /// </summary>
    internal (int Count, float Maximum) ProjectDirect(TriangleSurface surface, Span<Vector3> positions, Matrix toContact, Matrix fromContact, float floor)
    {
        var count = 0;
        var maximum = 0f;
        foreach (var vertex in DirectVertices)
        {
            var current = positions[vertex];
            var contact = Vector3.Transform(current, toContact);
            Vector3 projected;
            try { projected = surface.ProjectFineCurrentPoint(contact, floor).Position; }
            catch (ClothContactRejectedException ex)
            {
                throw new ClothContactRejectedException(FormattableString.Invariant($"Fine exterior contact rejected (vertex={vertex}, contactPosition={contact}, floor={floor:R}): {ex.Message}"));
            }
            // A vertex the projection leaves exactly unchanged is neither written nor counted.
            if (projected == contact) continue;
            var actual = Vector3.Transform(projected, fromContact);
            var distance = Vector3.Distance(current, actual);
            // The move is measured in the space of positions after mapping back from contact
            // space. Anything above 0.025 rejects the whole pass.
            if (distance > 0.025f)
                throw new ClothContactRejectedException(FormattableString.Invariant($"Fine exterior correction exceeds25mm bound (vertex={vertex}, correction={distance:R})"));
            positions[vertex] = actual;
            count++;
            maximum = MathF.Max(maximum, distance);
        }
        return (count, maximum);
    }

    /// <summary>
    /// x runs along edge AB and z is the triangle normal from AB × AC. y = z × x completes a
    /// right-handed orthonormal frame. The squared-length thresholds reject near-zero edges and
    /// near-zero areas.
    /// </summary>
    private static void Frame(Vector3 a, Vector3 b, Vector3 c, out Vector3 x, out Vector3 y, out Vector3 z)
    {
        x = b - a;
        z = Vector3.Cross(x, c - a);
        if (!Finite(x) || !Finite(z) || x.LengthSquared() < 0.00000000000001f || z.LengthSquared() < 0.0000000000000001f)
            throw new ClothContactRejectedException("Degenerate surface layer owner triangle");
        x.Normalize(); z.Normalize(); y = Vector3.Cross(z, x);
    }

    private static bool Finite(Vector3 x) => float.IsFinite(x.X) && float.IsFinite(x.Y) && float.IsFinite(x.Z);
    private static float Weight(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetSingle(out var value) || !float.IsFinite(value) || value < 0 || value > 1)
            throw Invalid("Invalid surface owner weight");
        return value;
    }
    private static int Index(JsonElement value, int count)
    {
        // The unsigned cast makes negative indices fail the same range test.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var index) || (uint)index >= count)
            throw Invalid("Surface layer vertex out of range");
        return index;
    }
    /// <summary>
    /// Checks for a subset of allowed names with no repeats, plus an equal count, which together
    /// mean exactly the allowed set.
    /// </summary>
    private static void Fields(JsonElement value, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid("Surface layer definition must be an object");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject()) if (Array.IndexOf(allowed, property.Name) < 0 || !names.Add(property.Name)) throw Invalid("Unknown or duplicate surface layer property");
        if (names.Count != allowed.Length) throw Invalid("Incomplete surface layer definition");
    }
    private static InvalidDataException Invalid(string message) => new(message);
}

internal static class ClothSurfaceInitialization
{
    /// <summary>
    /// Each margin step raises the margin surface by a thickness/8 band. Step 1 spans 0 to 1/8 of
    /// the thickness and step 8 spans 7/8 to the full thickness.
    /// </summary>
    internal const int MarginSteps = 8;

    /// <summary>A bind-pose plan that always exists, since the contact margin must grow in first.</summary>
    internal static ClothBindPoseInitialization.Plan Prepare(ClothProxyDefinition definition, ClothCapsuleDefinition[] capsuleDefinitions,
        ReadOnlySpan<Vector3> targets, ReadOnlySpan<ClothCapsule> capsules, Matrix world)
        => ClothBindPoseInitialization.Prepare(definition, capsuleDefinitions, targets, capsules, world, true);

    /// <summary>
    /// Each bindGlobal entry is a bone's bind pose relative to its parent's bind pose, or the bind
    /// pose itself for a root bone. The path runs from those transforms to the animator's current
    /// local pose.
    /// </summary>
    internal static ClothArticulatedPosePath CreatePath(SkeletonAnimator animator)
    {
        if (!animator.UseInverseBindPose) throw new InvalidDataException("Surface cloth requires canonical inverse-bind skinning.");
        var bones = animator.Skeleton.Bones;
        var parents = bones.Select(b => b.ParentIndex).ToArray();
        var inverse = bones.Select(b => b.InverseBindPose).ToArray();
        var bindGlobal = new Matrix[bones.Count];
        var pose = new Matrix[bones.Count];
        for (var i = 0; i < bones.Count; i++) bindGlobal[i] = parents[i] >= 0 ? bones[i].BindPose * Matrix.Invert(bones[parents[i]].BindPose) : bones[i].BindPose;
        animator.CopyLocalPose(pose);
        var path = new ClothArticulatedPosePath(parents, inverse);
        path.SetEndpoints(bindGlobal, pose, Enumerable.Repeat(Matrix.Identity, bones.Count).ToArray(), animator.SkinMatrices);
        return path;
    }

    /// <summary>
    /// Throws if the solver reports non-finite values or any stretch beyond the 3.5 ratio by more
    /// than 1e-4.
    /// </summary>
    internal static void ValidateStep(XpbdClothSolver solver, string name)
    {
        var metrics = solver.Metrics;
        if (!metrics.IsFinite || metrics.NonFiniteCount > 0 || solver.MaximumStretchExcess(3.5f) > 0.0001f)
            throw new InvalidDataException($"Cloth solver exceeded its finite deformation limits: {name}, stretch={metrics.MaxStretchRatio:F3}, nonfinite={metrics.NonFiniteCount}.");
    }

    /// <summary>
    /// Resets the solver to the plan's positions and the state to bind, grows the margin, then runs
    /// plan.Steps articulated steps. The trailing finally always restores the full surface on the
    /// solver, even after a throw or cancellation.
    /// </summary>
    internal static void Run(ClothBindPoseInitialization.Plan plan, ClothProxyDefinition definition, ClothCapsuleDefinition[] capsuleDefinitions, XpbdClothSolver solver, LiveClothSurfaceState state, ReadOnlySpan<Vector3> finalTargets, ReadOnlySpan<ClothCapsule> finalCapsules, ClothArticulatedPosePath path, int jointCount, Matrix world, float dt, float floor, Vector3 wind, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var target = new Vector3[finalTargets.Length];
        var capsules = new ClothCapsule[finalCapsules.Length];
        // Holds the capsules from the previous step and is passed to the solver as their prior
        // positions. It is refreshed after each step.
        var previous = plan.Capsules.ToArray();
        var matrices = new Matrix[jointCount];
        solver.Reset(plan.Positions);
        state.ResetToBind(world);
        try
        {
            for (var margin = 1; margin <= MarginSteps; margin++)
            {
                token.ThrowIfCancellationRequested();
                solver.SetTriangleSurfaces(new[] { state.Definition.CreateMarginSurface(state.AcceptedPose, state.Definition.Thickness * (margin - 1) / MarginSteps, state.Definition.Thickness * margin / MarginSteps) });
                // Targets and capsules stay at the plan's bind values throughout margin growth.
                // Only the surface changes.
                solver.Step(dt, plan.Positions, plan.Capsules, new(0, -9.81f, 0), wind, floor, plan.Capsules);
                plan.CompletedSteps++;
                ValidateStep(solver, definition.Name);
            }
            solver.SetTriangleSurfaces(new[] { state.Surface });
            for (var step = 0; step < plan.Steps; step++)
            {
                token.ThrowIfCancellationRequested();
                // t rises linearly and then holds. With TransitionSteps = 4, the steps give t = 0,
                // 0.25, 0.5, 0.75, 1, 1, and so on.
                var t = Math.Min(1f, step / (float)plan.TransitionSteps);
                path.Evaluate(t, matrices);
                // At t = 0 and t = 1 the exact endpoint data is copied. Intermediate steps re-skin
                // the targets from the anchor weights and the evaluated joint matrices.
                if (t == 0f) { plan.Positions.CopyTo(target); plan.Capsules.CopyTo(capsules); }
                else if (t == 1f) { finalTargets.CopyTo(target); finalCapsules.CopyTo(capsules); }
                else
                {
                    for (var i = 0; i < target.Length; i++)
                    {
                        var local = Vector3.Zero;
                        foreach (var influence in definition.Anchors[i]) local += Vector3.Transform(influence.BindPosition, matrices[influence.Joint]) * influence.Weight;
                        target[i] = Vector3.Transform(local, world);
                    }
                    for (var i = 0; i < capsules.Length; i++)
                    {
                        var definition2 = capsuleDefinitions[i];
                        // Only the endpoints are re-posed. Every other capsule field comes from
                        // the final capsules.
                        capsules[i] = finalCapsules[i] with { A = Vector3.Transform(definition2.PoseA(matrices), world), B = Vector3.Transform(definition2.PoseB(matrices), world) };
                    }
                }
                // At t = 0 the surface is refit from the accepted pose to itself. Other steps let
                // the state prepare the posed surface, flagging the final pose at t = 1.
                if (t == 0f) state.Surface.Refit(state.AcceptedPose, state.AcceptedPose);
                else state.PrepareArticulatedStep(matrices, world, t == 1f);
                solver.Step(dt, target, capsules, new(0, -9.81f, 0), wind, floor, previous);
                plan.CompletedSteps++;
                ValidateStep(solver, definition.Name);
                // Committed only after validation passes, so a rejected step is never committed.
                state.CommitStep();
                capsules.CopyTo(previous, 0);
            }
            state.CommitFrame();
        }
        finally { solver.SetTriangleSurfaces(new[] { state.Surface }); }
    }
}
