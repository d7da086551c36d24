using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal sealed partial class TriangleSurface
{
    // Half-space constraint on a point displacement: dot(normal, delta) >= Offset.
    internal readonly record struct PointPlane(double X, double Y, double Z, double Offset);
    /// <summary>
    /// Sub-range [Lo, Hi] of the step's normalized time with its bisection depth, pushed onto
    /// trajectoryStack by the interval searches.
    /// </summary>
    private readonly record struct Interval(double Lo, double Hi, int Depth);
    /// <summary>
    /// Copy of the caller's face list; its indices are the face ids used by every per-face array
    /// and by Query results.
    /// </summary>
    private readonly SurfaceFace[] faces;
    /// <summary>
    /// For each vertex, the faces that use it, in face index order; FeatureNormal walks this list
    /// when averaging over a closed fan.
    /// </summary>
    private readonly int[][] vertexFans;
    /// <summary>
    /// Indexed by 3 * face + edge, where edge 0 is BC, 1 is CA and 2 is AB (the edge opposite that
    /// corner). Each entry holds both faces when exactly two faces traverse the edge in opposite
    /// directions, and is empty otherwise.
    /// </summary>
    private readonly int[][] featureEdges;
    /// <summary>
    /// Union-find representative per face; faces joined through linked edges share a value, and the
    /// nearest-face searches stay inside one value.
    /// </summary>
    private readonly int[] faceComponents;
    /// <summary>
    /// Explicit stack for the nearest-face BVH searches, sized to the node count because a node is
    /// pushed at most once per search.
    /// </summary>
    private readonly int[] nearestTraversal;
    /// <summary>
    /// True for a vertex whose faces can all be reached from one another through linked edges that
    /// contain the vertex.
    /// </summary>
    private readonly bool[] closedVertexFans;
    /// <summary>
    /// Permutation of face ids, reordered by Build so that each BVH leaf covers the contiguous
    /// slice [Start, Start + Count).
    /// </summary>
    private readonly int[] order;
    /// <summary>
    /// Shared by CertifyFaceTrajectory and FirstIntervalContact, so calls on one instance must not
    /// overlap. Sixty-four slots are enough: each pass pops one interval and pushes two, and depth
    /// stops at 24, so the stack holds at most about depth plus two entries.
    /// </summary>
    private readonly Interval[] trajectoryStack = new Interval[64];
    /// <summary>
    /// Backing store for Query; the span Query returns aliases it and is overwritten by the next
    /// Query with a different box.
    /// </summary>
    private readonly int[] queryResults;
    /// <summary>
    /// Stack for Query's BVH walk, separate from nearestTraversal so the two searches keep their
    /// own buffers.
    /// </summary>
    private readonly int[] traversal;
    /// <summary>
    /// Total number of intervals that one certification or first-contact search may visit, summed
    /// over all faces, before it reports Unresolved.
    /// </summary>
    private const int MaximumTrajectoryIntervals = 2048;
    /// <summary>
    /// Vertex positions at the start of the step; a position at time t in [0, 1] is the linear
    /// interpolation toward current.
    /// </summary>
    private readonly Vector3[] previous;
    private readonly Vector3[] current;
    /// <summary>
    /// Per-face boxes over both frames, inflated by thickness + Tolerance; leaf node boxes are
    /// unions of these.
    /// </summary>
    private readonly Vector3[] faceMinimum;
    private readonly Vector3[] faceMaximum;
    /// <summary>
    /// Per-face geometry at the end-of-step positions, precomputed by RefitBounds for the static t
    /// = 1 queries.
    /// </summary>
    private readonly CurrentGeometry[] currentGeometry;
    /// <summary>
    /// Query cache state; a cached result is reused only for an identical box and only until
    /// RefitBounds clears the flag.
    /// </summary>
    private bool queryCacheValid;
    private Vector3 queryMinimum;
    private Vector3 queryMaximum;
    private int queryCount;
    /// <summary>
    /// Final margin, reached at t = 1; initialThickness is the margin at t = 0 and is never larger.
    /// </summary>
    private readonly float thickness;
    private readonly float initialThickness;
    /// <summary>
    /// Slack added to margins when testing for contact and taken off them when proving separation.
    /// </summary>
    private const float Tolerance = 2e-6f;
    /// <summary>
    /// Upper limit on conservative advancement iterations in one SweepFace call.
    /// </summary>
    private readonly int maximumAdvances;
    private readonly int maximumStepSamples;
    /// <summary>
    /// Set between BeginStepBudget and EndStepBudget; ChargeSample counts and enforces
    /// maximumStepSamples only while it is set.
    /// </summary>
    private bool stepBudgetActive;
    /// <summary>
    /// Endpoints and kind of the most recent Sweep or CertifyTrajectory call, kept for inspection
    /// after a rejection.
    /// </summary>
    internal Vector3 LastA0, LastB0, LastA1, LastB1;
    /// <summary>
    /// Proposed end positions recorded by the last ProjectPoint or ProjectEdge call.
    /// </summary>
    internal Vector3 LastProposedA1, LastProposedB1;
    internal bool LastWasEdge;
    /// <summary>
    /// Counts since BeginStepBudget of static plane proofs and exact distance samples taken by the
    /// current-frame and fine queries.
    /// </summary>
    internal int CurrentPlaneProofs { get; private set; }
    internal int CurrentDistanceSamples { get; private set; }
    /// <summary>
    /// A new anonymous snapshot is allocated on every read.
    /// </summary>
    internal object PerformanceSummary => new { CurrentPlaneProofs, CurrentDistanceSamples, StepSamples };
    /// <summary>
    /// The faces that share one faceComponents value; Closed is true only when every edge of every
    /// such face is linked to a second face.
    /// </summary>
    private readonly record struct FineComponent(int Id, int[] Faces, bool Closed);
    /// <summary>
    /// Axis-aligned box over a component's current-frame vertices, without margin.
    /// </summary>
    private readonly record struct FineBounds(D3 Min, D3 Max);
    /// <summary>
    /// Result of one fine nearest query. Direction points from the surface toward where the point
    /// should go, SignedDistance is negative behind the surface, and ResponseDepth is thickness +
    /// Tolerance minus SignedDistance, positive only when the point must be pushed.
    /// </summary>
    private readonly record struct FineWitness(int Component, int Face, D3 Point, D3 Direction, double Distance, double SignedDistance, double ResponseDepth);
    /// <summary>
    /// Built once on first use by PrepareFineBounds; face topology never changes, so it is not
    /// cleared by refits.
    /// </summary>
    private FineComponent[] fineComponents;
    /// <summary>
    /// Recomputed from current positions on the next fine query after RefitBounds sets it to null.
    /// </summary>
    private FineBounds[] fineComponentBounds;
    /// <summary>
    /// Once the memo holds this many entries, new witnesses are computed but no longer stored.
    /// </summary>
    private const int FineWitnessMemoCapacity = 32768;
    /// <summary>
    /// Fine witnesses keyed by the exact float bit patterns of the query point; cleared at each
    /// BeginStepBudget and each refit.
    /// </summary>
    private Dictionary<(int, int, int), (FineWitness Witness, double Residual)> fineWitnessMemo;
    /// <summary>
    /// AB, AC, BC and CA are edge vectors, N = AB × AC is the unnormalized normal, Outward its unit
    /// vector, NN = |N|², and AB2, BC2, CA2 the squared edge lengths.
    /// </summary>
    private readonly record struct CurrentGeometry(D3 A, D3 B, D3 C, D3 AB, D3 AC, D3 N, D3 Outward, double NN, D3 BC, D3 CA, double AB2, double BC2, double CA2);
    /// <summary>
    /// Validate has already required a nonzero area vector over the whole step, which includes t =
    /// 1, so the division by |N| has a nonzero divisor.
    /// </summary>
    private static CurrentGeometry Geometry(Vector3 a, Vector3 b, Vector3 c)
    {
        D3 A = D3.From(a), B = D3.From(b), C = D3.From(c);
        D3 AB = B - A, AC = C - A; D3 N = D3.Cross(AB, AC); D3 BC = C - B, CA = A - C;
        return new(A, B, C, AB, AC, N, N / N.Length, N.LengthSquared, BC, CA, AB.LengthSquared, BC.LengthSquared, CA.LengthSquared);
    }
    /// <summary>
    /// True when the margin grows during the step; Validate then requires every vertex to stay
    /// still.
    /// </summary>
    private bool GrowingMargin => initialThickness != thickness;
    /// <summary>
    /// Linear margin at a fraction of the step. Example: initial 0.001, final 0.003 and time 0.5
    /// give 0.002. For an attached edge (attachedRoot 0 or 1) both ends are first capped at 8e-6,
    /// so that edge is tested with a margin no larger than 8e-6 even when the surface thickness is
    /// larger.
    /// </summary>
    private double MarginAt(double time, int attachedRoot = -1)
    {
        if (attachedRoot < 0) return GrowingMargin ? initialThickness + (thickness - initialThickness) * time : thickness;

        double initial = Math.Min(initialThickness, 8e-6f);
        double final = Math.Min(thickness, 8e-6f);
        return initial + (final - initial) * time;
    }
    /// <summary>
    /// Samples charged and Query calls made since BeginStepBudget.
    /// </summary>
    internal int StepSamples { get; private set; }
    internal int StepQueries { get; private set; }
    /// <summary>
    /// Last trajectory certificate and last sweep result; BeginStepBudget resets both to default.
    /// </summary>
    internal SurfaceTrajectoryCertificate LastCertificate { get; private set; }
    internal SurfaceContact LastSweep { get; private set; }
    /// <summary>
    /// Number of response passes used by the last resolve; ResponseWitnesses exposes exactly that
    /// many entries.
    /// </summary>
    internal int LastResponseIterations { get; private set; }
    internal int StepResponseWitnesses { get; private set; }
    /// <summary>
    /// One slot per response pass; each resolver records at most eight passes, because on its ninth
    /// certification it either returns or throws.
    /// </summary>
    private readonly SurfaceResponseWitness[] responseWitnesses = new SurfaceResponseWitness[8];
    internal ReadOnlySpan<SurfaceResponseWitness> ResponseWitnesses => responseWitnesses.AsSpan(0, LastResponseIterations);
    /// <summary>
    /// Validates margins and budgets, copies the inputs, then builds the contact topology, the face
    /// components and the BVH, and finally fills every bounds array.
    /// </summary>
    public TriangleSurface(Vector3[] previous, Vector3[] current, SurfaceFace[] faces, float thickness, int maximumAdvances = 96, int maximumStepSamples = 1_000_000, float? initialThickness = null)
    {
        // Thickness must be finite and non-negative; initial thickness defaults to it, which turns
        // GrowingMargin off.
        if (!float.IsFinite(thickness) || thickness < 0) throw new ArgumentException("Invalid surface thickness");
        this.initialThickness = initialThickness ?? thickness;
        if (!float.IsFinite(this.initialThickness) || this.initialThickness < 0 || this.initialThickness > thickness)
            throw new ArgumentException("Initial surface margin must be finite, nonnegative and no greater than final margin");
        // The advancement budget is limited to 1..256 and the step sample budget to 1..1,000,000.
        if (maximumAdvances < 1 || maximumAdvances > 256) throw new ArgumentException("Invalid advancement budget");
        if (maximumStepSamples < 1 || maximumStepSamples > 1_000_000) throw new ArgumentException("Invalid step surface sample budget");
        this.maximumStepSamples = maximumStepSamples;
        // Caps the vertex and face counts before any per-element arrays are allocated.
        if (previous.Length > 6_144 || faces.Length > 12_288) throw new ArgumentException("Paid surface topology budget exceeded");
        // faces and both margins must be set before Validate, which iterates this.faces and reads
        // GrowingMargin.
        this.faces = (SurfaceFace[])faces.Clone(); this.thickness = thickness; this.maximumAdvances = maximumAdvances;
        // Copies taken after validation, so later changes to the caller's arrays do not move the
        // surface; Build reads these copies through Center.
        Validate(previous, current); this.previous = (Vector3[])previous.Clone(); this.current = (Vector3[])current.Clone();
        (this.vertexFans, this.featureEdges, this.closedVertexFans) = BuildContactTopology(previous.Length, this.faces);
        faceComponents = BuildComponents(faces.Length, featureEdges);
        // Builds the BVH with its root at node 0; an empty face list builds no nodes, and every
        // query then returns nothing.
        order = [.. Enumerable.Range(0, faces.Length)]; if (order.Length != 0) Build(0, order.Length);
        queryResults = new int[faces.Length];
        // At least one slot so the stacks exist even with no nodes.
        traversal = new int[Math.Max(1, nodes.Count)];
        nearestTraversal = new int[Math.Max(1, nodes.Count)];
        // Node bounds stay default until RefitBounds computes face boxes and fills the nodes
        // bottom-up.
        faceMinimum = new Vector3[faces.Length]; faceMaximum = new Vector3[faces.Length]; currentGeometry = new CurrentGeometry[faces.Length]; RefitBounds();
    }
    /// <summary>
    /// Opens one step of metered work: throws if a step is already open, clears the fine memo and
    /// zeroes every per-step counter and last result. EndStepBudget must close it before the next
    /// call.
    /// </summary>
    internal void BeginStepBudget() { if (stepBudgetActive) throw new InvalidOperationException("Reentrant surface step"); InvalidateFineMemo(); StepSamples = 0; StepQueries = 0; CurrentPlaneProofs = 0; CurrentDistanceSamples = 0; StepResponseWitnesses = 0; LastCertificate = default; LastSweep = default; stepBudgetActive = true; }
    internal void EndStepBudget() { stepBudgetActive = false; }
    /// <summary>
    /// Throws once the count has reached maximumStepSamples, so at most that many samples pass per
    /// step; with no step open nothing is counted.
    /// </summary>
    private void ChargeSample() { if (!stepBudgetActive) return; if (StepSamples >= maximumStepSamples) throw new ClothContactRejectedException($"Unresolved surface step work budget: {StepSamples} exact distance samples, {StepQueries} queries"); StepSamples++; }
    /// <summary>
    /// Replaces both frames in place for the same vertex count. The BVH keeps the split order from
    /// construction and only its boxes are refit, so every face stays enclosed and only the
    /// tightness of the boxes changes.
    /// </summary>
    public void Refit(Vector3[] oldPositions, Vector3[] newPositions)
    {
        if (oldPositions.Length != previous.Length) throw new ArgumentException("Surface topology changed");
        Validate(oldPositions, newPositions); Array.Copy(oldPositions, previous, previous.Length); Array.Copy(newPositions, current, current.Length); RefitBounds();
    }
    /// <summary>
    /// Checks both frames: equal sizes, finite coordinates, stationary vertices under a growing
    /// margin, in-range face indices, and an area vector that stays nonzero over the step.
    /// </summary>
    private void Validate(Vector3[] oldPositions, Vector3[] newPositions)
    {
        if (oldPositions.Length != newPositions.Length) throw new ArgumentException("Surface frame sizes differ");
        // Any NaN or infinite coordinate in either frame is rejected before geometry is computed
        // from it.
        for (int i = 0; i < oldPositions.Length; i++) { Vector3 a = oldPositions[i], b = newPositions[i]; if (!float.IsFinite(a.X) || !float.IsFinite(a.Y) || !float.IsFinite(a.Z) || !float.IsFinite(b.X) || !float.IsFinite(b.Y) || !float.IsFinite(b.Z)) throw new ArgumentException("Nonfinite surface"); }
        // With a growing margin every vertex must be identical in both frames.
        if (GrowingMargin)
            for (int i = 0; i < oldPositions.Length; i++)
                if (oldPositions[i] != newPositions[i])
                    throw new ArgumentException("Explicit margin preparation requires stationary authenticated support");
        foreach (SurfaceFace f in faces)
        {
            // All three corners must index into the frame arrays.
            if (f.A < 0 || f.B < 0 || f.C < 0 || f.A >= oldPositions.Length || f.B >= oldPositions.Length || f.C >= oldPositions.Length) throw new ArgumentException("Surface face index");
            // bo and co are edge vectors at t = 0; bu and cu are how much those edges change over
            // the step.
            D3 bo = D3.From(oldPositions[f.B]) - D3.From(oldPositions[f.A]), co = D3.From(oldPositions[f.C]) - D3.From(oldPositions[f.A]);
            D3 bu = D3.From(newPositions[f.B]) - D3.From(newPositions[f.A]) - bo, cu = D3.From(newPositions[f.C]) - D3.From(newPositions[f.A]) - co;
            // Because the edges move linearly, the cross product at time t is d + e t + dd t².
            // Example: static edges (1,0,0) and (0,1,0) give d = (0,0,1) and e = dd = 0, a
            // constant nonzero area vector.
            D3 d = D3.Cross(bo, co), e = D3.Cross(bu, co) + D3.Cross(bo, cu), dd = D3.Cross(bu, cu);
            // The face is rejected unless CertifyArea proves that quadratic never reaches zero on
            // [0, 1].
            if (!CertifyArea(d, e, dd, 0, 1, 0)) throw new ArgumentException("Moving surface triangle is degenerate or cannot be certified");
        }
    }
    /// <summary>
    /// Union-find with path halving: each linked edge merges its two faces' sets, and a final pass
    /// leaves every face holding its set's representative, so equal values mean the same component.
    /// Edges with no link (empty arrays) merge nothing.
    /// </summary>
    private static int[] BuildComponents(int count, int[][] sharedEdges)
    {
        int[] roots = [.. Enumerable.Range(0, count)];
        int Root(int i) { while (roots[i] != i) i = roots[i] = roots[roots[i]]; return i; }
        foreach (int[] edge in sharedEdges)
            if (edge.Length == 2)
            {
                int a = Root(edge[0]), b = Root(edge[1]);
                // The second set is hung under the first, so representatives are not necessarily
                // the lowest face id.
                if (a != b) roots[b] = a;
            }
        // Flattens every entry so callers can compare values directly without calling Root.
        for (int i = 0; i < count; i++) roots[i] = Root(i);
        return roots;
    }

    private readonly record struct NearestExterior(int Face, D3 Barycentric, D3 Point, D3 Normal, double Distance);
    // Find a face of the source's own component that is closer than the
    // source face and has the point on its exterior side.
    private bool CloserExterior(int source, D3 p, double time, double sourceDistance, out NearestExterior nearest)
    {
        // Squared distance from p to a node box, zero when p is inside. Node boxes enclose each
        // face over the whole step, so this bounds the distance to any face in the node at any
        // time.
        double Bound(Node n)
        {
            double x = Math.Max(0d, Math.Max(n.Min.X - p.X, p.X - n.Max.X));
            double y = Math.Max(0d, Math.Max(n.Min.Y - p.Y, p.Y - n.Max.Y));
            double z = Math.Max(0d, Math.Max(n.Min.Z - p.Z, p.Z - n.Max.Z));
            return x * x + y * y + z * z;
        }
        nearest = default;
        // A source already at zero distance, or an empty BVH, has nothing strictly closer.
        if (sourceDistance <= 1e-9 || nodes.Count == 0) return false;
        int root = faceComponents[source]; int best = -1; int stack = 0;
        // The search radius starts at the source's distance, so only faces closer than the source
        // can become best.
        double bestSq = sourceDistance * sourceDistance; D3 bestBary = default, bestPoint = default;
        nearestTraversal[stack++] = 0;
        while (stack > 0)
        {
            Node n = nodes[nearestTraversal[--stack]];
            // Subtrees farther than the current best, plus 1e-12 slack, are skipped.
            if (Bound(n) > bestSq + 1e-12) continue;
            if (n.Count == 0)
            {
                double l = Bound(nodes[n.Left]), r = Bound(nodes[n.Right]);
                // The nearer child is pushed last so it is visited first, which shrinks bestSq
                // sooner.
                if (l < r) { nearestTraversal[stack++] = n.Right; nearestTraversal[stack++] = n.Left; }
                else { nearestTraversal[stack++] = n.Left; nearestTraversal[stack++] = n.Right; }
                continue;
            }
            for (int k = n.Start; k < n.Start + n.Count; k++)
            {
                // Faces from other components are skipped; each face actually measured is charged
                // one sample.
                int f = order[k]; if (faceComponents[f] != root) continue;
                SurfaceFace face = faces[f]; ChargeSample();
                D3 a = D3.Lerp(D3.From(previous[face.A]), D3.From(current[face.A]), time);
                D3 b = D3.Lerp(D3.From(previous[face.B]), D3.From(current[face.B]), time);
                D3 c = D3.Lerp(D3.From(previous[face.C]), D3.From(current[face.C]), time);
                D3 q = ClosestTriangle(p, a, b, c, out D3 bary); double d2 = (p - q).LengthSquared;
                if (d2 < bestSq) { bestSq = d2; bestBary = bary; bestPoint = q; best = f; }
            }
        }
        // The closer face must win by more than 1e-9, otherwise the source face is kept.
        double d = Math.Sqrt(bestSq); if (best < 0 || d >= sourceDistance - 1e-9) return false;
        D3 delta = p - bestPoint; D3 normal = FeatureNormal(best, bestBary, time);
        // The point must lie on the exterior side of the found feature by more than Tolerance.
        if (D3.Dot(delta, normal) <= Tolerance) return false;
        nearest = new NearestExterior(best, bestBary, bestPoint, delta / d, d); return true;
    }
    /// <summary>
    /// Proves the quadratic vector c0 + c1 t + c2 t² stays away from zero on [lo, hi]. For each
    /// axis it bounds the quadratic's range; if any axis range excludes zero, the vector cannot
    /// vanish there. Otherwise it halves the interval, up to depth 18, and needs both halves
    /// proven. Example: c0 = (0,0,1) with c1 = c2 = 0 gives iz = 1 and returns true at once.
    /// </summary>
    private static bool CertifyArea(D3 c0, D3 c1, D3 c2, double lo, double hi, int depth)
    {
        // Range of a + b t + c t² over [lo, hi] from the two ends and, when inside, the vertex at
        // -b / (2c), widened by a rounding margin. Returns the gap between that range and zero, or
        // 0 when the range contains zero.
        static double AxisBound(double a, double b, double c, double lo, double hi)
        {
            double f(double t) => a + t * (b + t * c);
            double low = Math.Min(f(lo), f(hi)), high = Math.Max(f(lo), f(hi));
            if (c != 0) { double r = -b / (2 * c); if (r > lo && r < hi) { low = Math.Min(low, f(r)); high = Math.Max(high, f(r)); } }
            double eps = 1e-14 * (Math.Abs(a) + Math.Abs(b) + Math.Abs(c) + 1e-15);
            low -= eps; high += eps;
            return low > 0 ? low : high < 0 ? -high : 0;
        }
        double ix = AxisBound(c0.X, c1.X, c2.X, lo, hi), iy = AxisBound(c0.Y, c1.Y, c2.Y, lo, hi), iz = AxisBound(c0.Z, c1.Z, c2.Z, lo, hi);
        // The combined gap must exceed 1e-24 in squared length to count as nonzero.
        if (ix * ix + iy * iy + iz * iz > 1e-24) return true;
        if (depth >= 18) return false;
        double m = (lo + hi) / 2;
        return CertifyArea(c0, c1, c2, lo, m, depth + 1) && CertifyArea(c0, c1, c2, m, hi, depth + 1);
    }
    /// <summary>
    /// Builds the contact topology used by feature normals and components: per-vertex face fans,
    /// per-face-edge links, and per-vertex flags for closed fans.
    /// </summary>
    private static (int[][], int[][], bool[]) BuildContactTopology(int count, SurfaceFace[] faces)
    {
        // Orders an edge's endpoints so both traversal directions map to the same key.
        static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);
        // Faces enter fans in index order. An edge links two faces only when
        // they traverse it in opposite directions; anything else is a seam.
        static (int, int) sharedEdge(SurfaceFace f, int opposite) => opposite switch
        {
            0 => (f.B, f.C),
            1 => (f.C, f.A),
            _ => (f.A, f.B)
        };
        // One fan list per vertex; faces are appended in index order.
        var fans = Enumerable.Range(0, count).Select(_ => new List<int>()).ToArray();
        // For each undirected edge, the faces using it with +1 when they traverse it from the
        // lower vertex index to the higher one and -1 otherwise.
        var sides = new Dictionary<(int, int), List<(int Face, int Order)>>();
        for (int face = 0; face < faces.Length; face++)
        {
            SurfaceFace value = faces[face];
            fans[value.A].Add(face); fans[value.B].Add(face); fans[value.C].Add(face);
            for (int edge = 0; edge < 3; edge++)
            {
                var (u, v) = sharedEdge(value, edge); var key = Pair(u, v);
                if (!sides.TryGetValue(key, out var incident)) sides[key] = incident = [];
                incident.Add((face, u < v ? 1 : -1));
            }
        }
        var direct = new Dictionary<(int, int), int[]>();
        // An edge is linked only when exactly two faces traverse it in opposite directions; a
        // boundary edge, three or more faces, or two faces going the same way all give an empty
        // entry.
        foreach (var (edge, incident) in sides)
            direct[edge] = incident.Count == 2 && incident[0].Order != incident[1].Order ? [incident[0].Face, incident[1].Face] : [];
        // Copies the link of each face's three edges into slot 3 * face + edge.
        var edges = new int[faces.Length * 3][];
        for (int face = 0; face < faces.Length; face++)
            for (int edge = 0; edge < 3; edge++)
            {
                var (u, v) = sharedEdge(faces[face], edge);
                edges[3 * face + edge] = direct[Pair(u, v)];
            }
        var fanArrays = fans.Select(x => x.ToArray()).ToArray();
        // A closed wall is two-manifold around each vertex. Any seam, hole or
        // branch leaves the vertex fan open.
        var closed = new bool[count];
        // For each vertex, walks the fan across linked edges that contain the vertex and marks it
        // closed if that walk reaches every face.
        for (int vertex = 0; vertex < count; vertex++)
        {
            // Fewer than three faces cannot close around a vertex.
            if (fanArrays[vertex].Length < 3) continue;
            bool ok = true;
            var visited = new HashSet<int>();
            // Depth-first walk starting from the first face of the fan.
            var stack = new Stack<int>(); stack.Push(fanArrays[vertex][0]);
            while (stack.Count > 0 && ok)
            {
                int face = stack.Pop();
                if (!visited.Add(face)) continue;
                for (int edge = 0; edge < 3; edge++)
                {
                    var (u, v) = sharedEdge(faces[face], edge);
                    // Only the two edges of this face that touch the vertex are crossed.
                    if (u != vertex && v != vertex) continue;
                    var incident = edges[3 * face + edge];
                    // Any unlinked edge at the vertex makes the fan open.
                    if (incident.Length != 2) { ok = false; break; }
                    foreach (int next in incident) if (!visited.Contains(next)) stack.Push(next);
                }
            }
            // Must also reach the whole fan; two closed cones meeting at one vertex leave faces
            // unvisited and stay open.
            closed[vertex] = ok && visited.Count == fanArrays[vertex].Length;
        }
        return (fanArrays, edges, closed);
    }
    // Vertex position interpolated within the step.
    private D3 At(int vertex, double time) => D3.Lerp(D3.From(previous[vertex]), D3.From(current[vertex]), time);
    /// <summary>
    /// Unit normal of the interpolated triangle; the corner order A, B, C sets which side counts as
    /// exterior.
    /// </summary>
    private D3 FaceNormal(int face, double time)
    {
        SurfaceFace f = faces[face]; D3 n = D3.Cross(At(f.B, time) - At(f.A, time), At(f.C, time) - At(f.A, time)); return n / n.Length;
    }
    /// <summary>
    /// Picks the normal for the feature named by exact zero barycentric coordinates, which
    /// ClosestTriangle and SegmentTriangle produce on edges and corners. Example: (0, 0.3, 0.7) has
    /// one zero, so the point is on edge BC and the two faces sharing BC are summed.
    /// </summary>
    private D3 FeatureNormal(int face, D3 bary, double time)
    {
        // Edge feature: sum of both incident face normals. Vertex feature:
        // incident-angle weighted average over a closed fan.
        var nonzero = (bary.X == 0 ? 1 : 0) + (bary.Y == 0 ? 1 : 0) + (bary.Z == 0 ? 1 : 0);
        // No zero coordinate means an interior point; the face's own normal is used.
        if (nonzero == 0) return FaceNormal(face, time);
        SurfaceFace f0 = faces[face]; D3 sum = default;
        if (nonzero == 1)
        {
            // The zero coordinate names the edge opposite that corner: X zero is BC, Y zero is CA,
            // Z zero is AB.
            int edge = bary.X == 0 ? 0 : bary.Y == 0 ? 1 : 2;
            var incident = featureEdges[face * 3 + edge];
            // A seam or boundary edge falls back to the face normal.
            if (incident.Length != 2) return FaceNormal(face, time);
            foreach (int f in incident) sum += FaceNormal(f, time);
        }
        else
        {
            // Two zero coordinates name the corner with the positive weight; (0, 1, 0) is corner
            // B.
            int vertex = bary.X > 0 ? f0.A : bary.Y > 0 ? f0.B : f0.C;
            // An open fan falls back to the face normal.
            if (!closedVertexFans[vertex]) return FaceNormal(face, time);
            D3 apex = At(vertex, time);
            foreach (int f in vertexFans[vertex])
            {
                // world and prev are the fan face's other two corners, the one after the vertex
                // and the one before it in cyclic order.
                SurfaceFace g = faces[f]; int world = g.A == vertex ? g.B : g.B == vertex ? g.C : g.A, prev = g.A == vertex ? g.C : g.B == vertex ? g.A : g.B;
                // Interior angle of this face at the vertex, computed with atan2 of |a × b| and a
                // · b so it stays accurate near 0 and π.
                D3 a = At(world, time) - apex, b = At(prev, time) - apex; double angle = Math.Atan2(D3.Cross(a, b).Length, D3.Dot(a, b));
                sum += FaceNormal(f, time) * angle;
            }
        }
        // Normals that nearly cancel, as at a fold where faces point opposite ways, leave no
        // usable direction, and the contact is rejected.
        if (sum.LengthSquared <= 1e-24) throw new ClothContactRejectedException("Ambiguous folded contact pseudonormal");
        return sum / sum.Length;
    }
    /// <summary>
    /// Orthonormal frame at a contact: the feature normal, edge AB projected into the plane
    /// perpendicular to it, and their cross product. ContactFrame uses frames at two times to carry
    /// a normal across the step.
    /// </summary>
    private void ContactBasis(int face, D3 bary, double time, out D3 tangent, out D3 normal, out D3 bitangent)
    {
        SurfaceFace f = faces[face];
        D3 first = At(f.B, time) - At(f.A, time);
        normal = FeatureNormal(face, bary, time);
        // Removes the normal component of AB so the tangent is perpendicular to the normal.
        tangent = first - normal * D3.Dot(first, normal);
        // If AB is nearly parallel to the normal, AC is tried instead.
        if (tangent.LengthSquared <= 1e-24)
        {
            first = At(f.C, time) - At(f.A, time);
            tangent = first - normal * D3.Dot(first, normal);
        }
        if (tangent.LengthSquared <= 1e-24) throw new ClothContactRejectedException("Ambiguous contact tangent");
        tangent /= tangent.Length; bitangent = D3.Cross(normal, tangent);
    }
    /// <summary>
    /// Mean of the face's six corner positions over both frames; Build sorts faces by this centre.
    /// </summary>
    private Vector3 Center(int face) { SurfaceFace f = faces[face]; return (previous[f.A] + previous[f.B] + previous[f.C] + current[f.A] + current[f.B] + current[f.C]) / 6; }
    /// <summary>
    /// A node is a leaf when Count &gt; 0, covering order[Start..Start + Count); inner nodes have
    /// Count 0 and child indices in Left and Right.
    /// </summary>
    private struct Node { public Vector3 Min, Max; public int Left, Right, Start, Count; }
    private readonly List<Node> nodes = [];
    /// <summary>
    /// Recursively builds a subtree over order[start..start + count) and returns its node index.
    /// The parent's slot is reserved before the children are built, so every child has a larger
    /// index than its parent, which RefitBounds relies on.
    /// </summary>
    private int Build(int start, int count)
    {
        int index = nodes.Count; nodes.Add(default);
        // At most eight faces form a leaf; larger ranges split into halves of at least four, so a
        // leaf is never empty.
        if (count <= 8) { nodes[index] = new() { Start = start, Count = count, Left = -1, Right = -1 }; return index; }
        Vector3 lo = new(float.PositiveInfinity), hi = new(float.NegativeInfinity);
        for (int i = start; i < start + count; i++) { Vector3 c = Center(order[i]); lo = Vector3.Min(lo, c); hi = Vector3.Max(hi, c); }
        // Splits along the axis with the largest spread of centres; ties prefer X, then Y.
        Vector3 e = hi - lo; int axis = e.X >= e.Y && e.X >= e.Z ? 0 : e.Y >= e.Z ? 1 : 2;
        float Axis(int i) => axis == 0 ? Center(i).X : axis == 1 ? Center(i).Y : Center(i).Z;
        // Sorts by centre on that axis with face id as tie-break, so duplicate or coincident faces
        // still get a fixed order.
        Array.Sort(order, start, count, Comparer<int>.Create((a, b) =>
        {
            int c = Axis(a).CompareTo(Axis(b));
            return c == 0 ? a.CompareTo(b) : c;
        })); // Stable median split, including duplicate triangles and coincident centroids.
        // Median split: for count 13 the left child gets 6 faces and the right 7.
        nodes[index] = new() { Left = Build(start, count / 2), Right = Build(start + count / 2, count - count / 2) };
        return index;
    }
    /// <summary>
    /// Box over the face's corners in both frames, inflated by thickness + Tolerance. The final
    /// thickness is never below the initial one, so this covers the margin at every time.
    /// </summary>
    private void FaceBounds(int id, out Vector3 lo, out Vector3 hi)
    {
        SurfaceFace f = faces[id];
        lo = Vector3.Min(previous[f.A], Vector3.Min(previous[f.B], previous[f.C]));
        hi = Vector3.Max(previous[f.A], Vector3.Max(previous[f.B], previous[f.C]));
        lo = Vector3.Min(lo, Vector3.Min(current[f.A], Vector3.Min(current[f.B], current[f.C]))) - new Vector3(thickness + Tolerance);
        hi = Vector3.Max(hi, Vector3.Max(current[f.A], Vector3.Max(current[f.B], current[f.C]))) + new Vector3(thickness + Tolerance);
    }
    /// <summary>
    /// Drops fine component bounds and the fine memo, since both depend on current positions.
    /// </summary>
    private void InvalidateFineBounds()
    {
        fineComponentBounds = null;
        InvalidateFineMemo();
    }
    private void InvalidateFineMemo() => fineWitnessMemo?.Clear();
    /// <summary>
    /// Recomputes face boxes and end-of-step geometry, then node boxes from leaves up to the root,
    /// and clears the query and fine caches.
    /// </summary>
    private void RefitBounds()
    {
        InvalidateFineBounds(); queryCacheValid = false;
        for (int i = 0; i < faces.Length; i++)
        {
            FaceBounds(i, out faceMinimum[i], out faceMaximum[i]);
            SurfaceFace f = faces[i]; currentGeometry[i] = Geometry(current[f.A], current[f.B], current[f.C]);
        }
        // Reverse index order visits children before parents because Build gives children larger
        // indices.
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            Node n = nodes[i]; n.Min = new(float.PositiveInfinity); n.Max = new(float.NegativeInfinity);
            if (n.Count > 0)
                for (int k = n.Start; k < n.Start + n.Count; k++) { int face = order[k]; n.Min = Vector3.Min(n.Min, faceMinimum[face]); n.Max = Vector3.Max(n.Max, faceMaximum[face]); }
            else { n.Min = Vector3.Min(nodes[n.Left].Min, nodes[n.Right].Min); n.Max = Vector3.Max(nodes[n.Left].Max, nodes[n.Right].Max); }
            nodes[i] = n;
        }
    }
    /// <summary>
    /// Closed boxes: touching faces count as overlapping.
    /// </summary>
    private static bool Overlap(Vector3 a, Vector3 b, Vector3 lo, Vector3 hi) => a.X <= hi.X && a.Y <= hi.Y && a.Z <= hi.Z && b.X >= lo.X && b.Y >= lo.Y && b.Z >= lo.Z;


    /// <summary>
    /// Returns, in ascending face order, every face whose inflated swept box overlaps the given
    /// box. The span aliases queryResults and stays valid only until the next Query with a
    /// different box.
    /// </summary>
    public ReadOnlySpan<int> Query(Vector3 minimum, Vector3 maximum)
    {
        // Counts every call during a step, including cache hits.
        if (stepBudgetActive) StepQueries++;
        // Repeats of the same box since the last refit reuse the stored result.
        if (queryCacheValid && minimum == queryMinimum && maximum == queryMaximum)
            return queryResults.AsSpan(0, queryCount);
        if (nodes.Count == 0) return [];
        int count = 0, top = 0; traversal[top++] = 0;
        while (top > 0)
        {
            Node n = nodes[traversal[--top]];
            // Subtrees whose box misses the query box are skipped.
            if (!Overlap(minimum, maximum, n.Min, n.Max)) continue;
            if (n.Count > 0)
            {
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    int face = order[i];
                    if (Overlap(minimum, maximum, faceMinimum[face], faceMaximum[face])) queryResults[count++] = face;
                }
            }
            else { traversal[top++] = n.Right; traversal[top++] = n.Left; }
        }
        // Sorting makes the order of faces independent of the traversal, so callers that keep the
        // first best result choose it by face id.
        Array.Sort(queryResults, 0, count);
        queryMinimum = minimum; queryMaximum = maximum; queryCount = count; queryCacheValid = true;
        return queryResults.AsSpan(0, count);
    }
    /// <summary>
    /// Face corners at time t, interpolated in float precision.
    /// </summary>
    public void Triangle(int id, float t, out Vector3 a, out Vector3 b, out Vector3 c)
    {
        SurfaceFace f = faces[id];
        a = Vector3.Lerp(previous[f.A], current[f.A], t);
        b = Vector3.Lerp(previous[f.B], current[f.B], t);
        c = Vector3.Lerp(previous[f.C], current[f.C], t);
    }
    /// <summary>
    /// Closest point on triangle abc to p, with barycentric weights on a, b and c. It takes the
    /// plane projection when that falls inside, then lets each edge's clamped closest point replace
    /// it only if strictly closer.
    /// </summary>
    private static D3 ClosestTriangle(D3 p, D3 a, D3 b, D3 c, out D3 bary)
    {
        D3 ab = b - a, ac = c - a, ap = p - a;
        D3 n = D3.Cross(ab, ac);
        double nn = n.LengthSquared;
        // v and w are the weights of b and c for p's projection, from signed area ratios against
        // the normal.
        double v = D3.Dot(D3.Cross(ap, ac), n) / nn;
        double w = D3.Dot(D3.Cross(ab, ap), n) / nn;
        // Corner a is the starting candidate; it is replaced by the projection or any closer edge
        // point.
        D3 best = a; bary = new(1, 0, 0); double d = (p - a).LengthSquared;
        // Projection inside the triangle, edges included.
        if (v >= 0 && w >= 0 && v + w <= 1)
        {
            best = a + ab * v + ac * w; bary = new(1 - v - w, v, w); d = (p - best).LengthSquared;
        }
        for (int i = 0; i < 3; i++)
        {
            D3 start = i == 0 ? a : i == 1 ? b : c, end = i == 0 ? b : i == 1 ? c : a;
            // Clamps the projection onto the edge line to the segment; Validate's area check means
            // the edge has nonzero length.
            D3 edge = end - start; double q = Math.Clamp(D3.Dot(p - start, edge) / edge.LengthSquared, 0, 1);
            D3 point = start + edge * q; double candidate = (p - point).LengthSquared;
            // Edge points get an exact zero weight on the corner off the edge; q = 0 or 1 gives
            // two zeros, a corner. Example: edge i = 1 (BC) with q = 1 gives (0, 0, 1), corner C.
            if (candidate < d) { d = candidate; best = point; bary = i == 0 ? new(1 - q, q, 0) : i == 1 ? new(0, 1 - q, q) : new(q, 0, 1 - q); }
        }
        return best;
    }
    /// <summary>
    /// Parameters s on ab and t on cd of the closest pair of points. Candidates are each endpoint
    /// against the other segment, clamped, plus the interior solution of the two lines when they
    /// are not parallel and it falls inside both ranges. The pair (0, 0) is the starting candidate.
    /// </summary>
    private static void SegmentSegment(D3 a, D3 b, D3 c, D3 d, out double s, out double t)
    {
        D3 u = b - a, v = d - c, r = a - c;
        double e = u.LengthSquared, g = v.LengthSquared;
        double ss = 0, tt = 0;
        double best = r.LengthSquared;
        void Candidate(double cs, double ct)
        {
            double distance = (r + u * cs - v * ct).LengthSquared;
            if (distance < best) { best = distance; ss = cs; tt = ct; }
        }
        // A zero-length cd has no direction to project onto and is skipped; the same holds for ab
        // below.
        if (g > 0)
        {
            Candidate(0, Math.Clamp(D3.Dot(v, r) / g, 0, 1));
            Candidate(1, Math.Clamp(D3.Dot(v, r + u) / g, 0, 1));
        }
        if (e > 0)
        {
            Candidate(Math.Clamp(-D3.Dot(u, r) / e, 0, 1), 0);
            Candidate(Math.Clamp(D3.Dot(u, v - r) / e, 0, 1), 1);
        }
        D3 n = D3.Cross(u, v);
        double nn = n.LengthSquared;
        // Parallel lines have no unique interior solution, so only the endpoint candidates count.
        if (nn > 0)
        {
            double cs = D3.Dot(D3.Cross(v, r), n) / nn;
            double ct = D3.Dot(D3.Cross(u, r), n) / nn;
            if (cs >= 0 && cs <= 1 && ct >= 0 && ct <= 1) Candidate(cs, ct);
        }
        s = ss; t = tt;
    }
    /// <summary>
    /// Float wrapper around SegmentSegment that computes in double and returns the distance between
    /// the chosen points.
    /// </summary>
    internal static double SegmentDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out float s, out float t)
    {
        D3 A = D3.From(a), B = D3.From(b), C = D3.From(c), D = D3.From(d);
        SegmentSegment(A, B, C, D, out double u, out double v); s = (float)u; t = (float)v;
        return (D3.Lerp(A, B, u) - D3.Lerp(C, D, v)).Length;
    }
    /// <summary>
    /// Closest point on triangle abc to segment pq. Also returns its barycentric weights, the
    /// parameter along pq, and the matching point on pq, which the sweeps and resolvers use as the
    /// contact location.
    /// </summary>
    private static D3 SegmentTriangle(D3 p, D3 q, D3 a, D3 b, D3 c, out D3 bary, out double along, out D3 onEdge)
    {
        // Solves p + gamma (q - p) = a + s ab + beta ac with scalar triple products; det is zero
        // when the segment is parallel to the triangle plane.
        D3 d = q - p, ab = b - a, ac = c - a, n = D3.Cross(d, ac);
        double det = D3.Dot(ab, n);
        if (det != 0)
        {
            D3 e = p - a, r = D3.Cross(e, ab); double s = D3.Dot(e, n) / det;
            double beta = D3.Dot(d, r) / det, gamma = D3.Dot(ac, r) / det;
            // The segment crosses the triangle: the crossing point is returned for both sides and
            // the distance is zero.
            if (s >= 0 && beta >= 0 && s + beta <= 1 && gamma >= 0 && gamma <= 1)
            { bary = new(1 - s - beta, s, beta); along = gamma; onEdge = p + d * gamma; return onEdge; }
        }
        // With no crossing, the closest pair has a segment endpoint or a point on a triangle edge,
        // so both endpoints and all three edges are checked.
        D3 best = ClosestTriangle(p, a, b, c, out bary); along = 0; onEdge = p;
        double distance = (p - best).LengthSquared;
        D3 candidate = ClosestTriangle(q, a, b, c, out D3 candidateBary);
        double candidateDistance = (q - candidate).LengthSquared;
        if (candidateDistance < distance) { best = candidate; bary = candidateBary; along = 1; onEdge = q; distance = candidateDistance; }
        for (int i = 0; i < 3; i++)
        {
            D3 u = i == 0 ? a : i == 1 ? b : c, v = i == 0 ? b : i == 1 ? c : a;
            SegmentSegment(p, q, u, v, out double s, out double t);
            D3 x = D3.Lerp(p, q, s), y = D3.Lerp(u, v, t);
            candidateDistance = (x - y).LengthSquared;
            if (candidateDistance < distance)
            {
                distance = candidateDistance; best = y; bary = i == 0 ? new(1 - t, t, 0) : i == 1 ? new(0, 1 - t, t) : new(t, 0, 1 - t); along = s; onEdge = x;
            }
        }
        return best;
    }
    /// <summary>
    /// Same result as ClosestTriangle, but reads the end-of-step edges and squared lengths
    /// precomputed by RefitBounds.
    /// </summary>
    private static D3 ClosestCurrentTriangle(D3 p, in CurrentGeometry g, out D3 bary)
    {
        D3 a = g.A, b = g.B, c = g.C, ab = g.AB, ac = g.AC, ap = p - a, n = g.N;
        double nn = g.NN;
        double v = D3.Dot(D3.Cross(ap, ac), n) / nn, w = D3.Dot(D3.Cross(ab, ap), n) / nn;
        D3 best = a; bary = new(1, 0, 0); double d = (p - a).LengthSquared;
        if (v >= 0 && w >= 0 && v + w <= 1) { best = a + ab * v + ac * w; bary = new(1 - v - w, v, w); d = (p - best).LengthSquared; }
        (D3 start, D3 edge, double length2)[] edges = [(a, g.AB, g.AB2), (b, g.BC, g.BC2), (c, g.CA, g.CA2)];
        for (int i = 0; i < edges.Length; i++)
        {
            var (start, edge, length2) = edges[i];
            double q = Math.Clamp(D3.Dot(p - start, edge) / length2, 0, 1);
            D3 point = start + edge * q; double candidate = (p - point).LengthSquared;
            if (candidate < d) { d = candidate; best = point; bary = i == 0 ? new(1 - q, q, 0) : i == 1 ? new(0, 1 - q, q) : new(q, 0, 1 - q); }
        }
        return best;
    }
    /// <summary>
    /// Same result as SegmentTriangle for the end-of-step triangle, using precomputed geometry.
    /// </summary>
    private static D3 SegmentCurrentTriangle(D3 p, D3 q, in CurrentGeometry g, out D3 bary, out double along, out D3 onEdge)
    {
        D3 a = g.A, b = g.B, c = g.C, d = q - p, ab = g.AB, ac = g.AC, n = D3.Cross(d, ac);
        double det = D3.Dot(ab, n);
        if (det != 0)
        {
            D3 e = p - a, r = D3.Cross(e, ab); double s = D3.Dot(e, n) / det, beta = D3.Dot(d, r) / det, gamma = D3.Dot(ac, r) / det;
            if (s >= 0 && beta >= 0 && s + beta <= 1 && gamma >= 0 && gamma <= 1) { bary = new(1 - s - beta, s, beta); along = gamma; onEdge = p + d * gamma; return onEdge; }
        }
        D3 best = ClosestCurrentTriangle(p, g, out bary); along = 0; onEdge = p; double dist = (p - best).LengthSquared;
        D3 cp = ClosestCurrentTriangle(q, g, out D3 cbary); double cd = (q - cp).LengthSquared;
        if (cd < dist) { best = cp; bary = cbary; along = 1; onEdge = q; dist = cd; }
        for (int i = 0; i < 3; i++)
        {
            D3 u = i == 0 ? a : i == 1 ? b : c, v = i == 0 ? b : i == 1 ? c : a;
            SegmentSegment(p, q, u, v, out double s, out double t); D3 x = D3.Lerp(p, q, s), y = D3.Lerp(u, v, t);
            cd = (x - y).LengthSquared;
            if (cd < dist) { dist = cd; best = y; bary = i == 0 ? new(1 - t, t, 0) : i == 1 ? new(0, 1 - t, t) : new(t, 0, 1 - t); along = s; onEdge = x; }
        }
        return best;
    }
    /// <summary>
    /// Finds the first time in the step at which a moving point or edge comes within the margin of
    /// one moving face, by conservative advancement. Returns Clear, Hit, Inverted, InitialOverlap
    /// or Unresolved with the time, normal, barycentric weights and edge parameter.
    /// </summary>
    private SurfaceContact SweepFace(int id, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot = -1)
    {
        SurfaceFace f = faces[id]; D3 wa = D3.From(previous[f.A]), wb = D3.From(previous[f.B]), wc = D3.From(previous[f.C]), wa1 = D3.From(current[f.A]), wb1 = D3.From(current[f.B]), wc1 = D3.From(current[f.C]); D3 pa0 = D3.From(a0), pb0 = D3.From(b0), pa1 = D3.From(a1), pb1 = D3.From(b1);
        // An attached edge that keeps pointing out of this face for the whole step is clear.
        if (edge && attachedRoot >= 0 && AttachedExit(id, a0, b0, a1, b1, attachedRoot, 0, 1))
            return new SurfaceContact(SurfaceSweepState.Clear, -1, 1, default, default, 0, 0);
        // Separation must be proven with the final margin plus Tolerance.
        double clearance = MarginAt(1, attachedRoot) + Tolerance;
        // Polynomial proofs over [0, 1] can clear the face without sampling; the margin at t = 0
        // is passed only when the margin grows.
        if (ExteriorPlaneSeparated(wa, wb, wc, wa1, wb1, wc1, pa0, pa1, pb0, pb1, edge, 0, 1, clearance,
            GrowingMargin ? MarginAt(0, attachedRoot) + Tolerance : double.NaN)
            || (edge && MovingEdgeAxisSeparated(wa, wb, wc, wa1, wb1, wc1, pa0, pa1, pb0, pb1, 0, 1, clearance,
                GrowingMargin ? MarginAt(0, attachedRoot) + Tolerance : double.NaN)))
            return new SurfaceContact(SurfaceSweepState.Clear, -1, 1, default, default, 0, 0);
        // Conservative advancement: the gap cannot close faster than the
        // largest endpoint motion plus the largest triangle-vertex motion,
        // plus any margin growth over the step.
        double motion = Math.Max((pa1 - pa0).Length, (pb1 - pb0).Length) + Math.Max((wa1 - wa).Length, Math.Max((wb1 - wb).Length, (wc1 - wc).Length));
        // A growing margin can close the gap on its own, so its total growth is added to the
        // closing speed bound.
        if (GrowingMargin) motion += thickness - initialThickness;
        double t = 0;
        // Each advance samples the exact distance at t and moves t forward by a distance the gap
        // cannot close within.
        for (int advance = 0; advance < maximumAdvances; advance++)
        {
            ChargeSample();
            D3 a = D3.Lerp(wa, wa1, t), b = D3.Lerp(wb, wb1, t), c = D3.Lerp(wc, wc1, t), pa = D3.Lerp(pa0, pa1, t), pb = D3.Lerp(pb0, pb1, t);
            D3 q, param, bary; double along;
            if (edge) q = SegmentTriangle(pa, pb, a, b, c, out bary, out along, out param);
            else { q = ClosestTriangle(pa, a, b, c, out bary); along = 0; param = pa; }
            D3 delta = param - q;
            // projected is the gap measured along the feature normal; it is negative when the
            // point is behind the surface.
            double d = delta.Length; D3 feature = FeatureNormal(id, bary, t); double projected = D3.Dot(delta, feature);
            // Gap left beyond the margin at time t.
            double lower = d - MarginAt(t, attachedRoot);
            // The direction to the point is used when the point is on the exterior side and not on
            // the surface; otherwise the feature normal is used.
            D3 normal = projected >= 0 && d > 1e-14 ? delta / d : feature;
            NearestExterior growingNearest = default;
            // A point behind or on this face, within the final margin, may belong to a closer face
            // of the same component that it is outside of.
            bool growingHit = projected <= Tolerance && d <= MarginAt(1, attachedRoot) + Tolerance && CloserExterior(id, param, t, d, out growingNearest);
            // With a growing margin, a start inside the final margin, behind the surface, and with
            // no closer exterior face, is reported as overlap at t = 0.
            if (GrowingMargin && t == 0 && d <= MarginAt(1, attachedRoot) + Tolerance && projected <= Tolerance && !growingHit) return new(SurfaceSweepState.InitialOverlap, id, 0, normal.Float, bary.Float, (float)along, advance + 1);
            // Within Tolerance of the margin counts as contact.
            if (lower <= Tolerance)
            {
                // The closer exterior face is reported instead, as overlap if it is already inside
                // the initial margin at t = 0.
                if (growingHit) return new(t == 0 && growingNearest.Distance < MarginAt(0, attachedRoot) - Tolerance ? SurfaceSweepState.InitialOverlap : SurfaceSweepState.Hit, growingNearest.Face, (float)t, growingNearest.Normal.Float, growingNearest.Barycentric.Float, (float)along, advance + 1);
                // Overlap at t = 0 needs a gap below -Tolerance; a point behind the feature is
                // Inverted; otherwise Hit.
                return new(t == 0 && lower < -Tolerance ? SurfaceSweepState.InitialOverlap : projected < -Tolerance ? SurfaceSweepState.Inverted : SurfaceSweepState.Hit, id, (float)t, normal.Float, bary.Float, (float)along, advance + 1);
            }
            // If the gap cannot close before the step ends, the face is clear. Example: lower
            // 0.02, motion 0.05 and t = 0.7 give 0.4 > 0.3, so clear.
            if (motion <= 1e-14 || lower / motion > 1 - t) return new(SurfaceSweepState.Clear, -1, 1, default, default, 0, advance + 1);
            // Advances by 90% of the safe time. Example: lower 0.01 and motion 0.05 give a step of
            // 0.18.
            double step = 0.9 * lower / motion;
            // A step too small to change t means the advancement has stalled.
            if (step < 1e-12 || t + step == t) return new(SurfaceSweepState.Unresolved, id, (float)t, normal.Float, bary.Float, (float)along, advance + 1);
            t += step;
        }
        // Advancement budget spent without reaching a decision.
        return new(SurfaceSweepState.Unresolved, id, (float)t, default, default, 0, maximumAdvances);
    }
    /// <summary>
    /// Sweeps every candidate face and keeps the earliest non-clear result, recording it in
    /// LastSweep.
    /// </summary>
    private SurfaceContact Sweep(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot = -1)
    {
        LastA0 = a0; LastB0 = b0; LastA1 = a1; LastB1 = b1; LastWasEdge = edge;
        // Box over the endpoints in both frames; face boxes already include the margin.
        Vector3 swept0 = Vector3.Min(Vector3.Min(a0, b0), Vector3.Min(a1, b1)), swept1 = Vector3.Max(Vector3.Max(a0, b0), Vector3.Max(a1, b1));
        var best = new SurfaceContact(SurfaceSweepState.Clear, -1, 1, default, default, 0, 0);
        foreach (int face in Query(swept0, swept1))
        {
            var hit = SweepFace(face, a0, b0, a1, b1, edge, attachedRoot);
            // Earlier time wins; at equal times a non-Hit state (overlap, inverted, unresolved)
            // replaces a Hit.
            if (hit.State != SurfaceSweepState.Clear && (best.State == SurfaceSweepState.Clear || hit.Time < best.Time || (hit.Time == best.Time && hit.State != SurfaceSweepState.Hit && best.State == SurfaceSweepState.Hit)))
                best = hit;
        }
        LastSweep = best;
        return best;
    }
    /// <summary>
    /// Certifies the trajectory, stores the certificate, and throws unless it is Clear.
    /// </summary>
    private void RequireNoUnresolvedTrajectory(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot = -1)
    {
        var certificate = CertifyTrajectory(a0, b0, a1, b1, edge, attachedRoot);
        LastCertificate = certificate;
        if (certificate.State != SurfaceSweepState.Clear)
            throw new ClothContactRejectedException($"Uncertified complete surface trajectory: {certificate}");
    }
    /// <summary>
    /// Proves that a point or edge moving linearly over the step stays outside the margin of every
    /// candidate face. Otherwise it returns the first Hit or Unresolved certificate found, in face
    /// id order.
    /// </summary>
    internal SurfaceTrajectoryCertificate CertifyTrajectory(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot = -1)
    {
        // attachedRoot is -1 for none, 0 when a is the fixed root, or 1 when b is the fixed root,
        // and only edges may have one.
        if (attachedRoot is < -1 or > 1 || (attachedRoot >= 0 && !edge))
            throw new ArgumentException("Invalid attached endpoint");
        // For an attached edge, the endpoint opposite attachedRoot is first certified on its own
        // path.
        if (attachedRoot >= 0)
        {
            // With attachedRoot 0 this is b0 and the check covers b0 to b1; the point check uses
            // attachedRoot -1 and so the full margin.
            Vector3 root = attachedRoot == 0 ? b0 : a0;
            // The free endpoint's own path is certified first as a point, with full margin. The
            // attached-edge margin only relaxes the edge itself.
            var rootTrajectory = CertifyTrajectory(root, root, attachedRoot == 0 ? b1 : a1, attachedRoot == 0 ? b1 : a1, false);
            // A failing free endpoint is reported before the edge itself is checked.
            if (rootTrajectory.State != SurfaceSweepState.Clear) return rootTrajectory;
        }
        LastA0 = a0; LastB0 = b0; LastA1 = a1; LastB1 = b1; LastWasEdge = edge;
        var swept0 = Vector3.Min(Vector3.Min(a0, b0), Vector3.Min(a1, b1));
        var swept1 = Vector3.Max(Vector3.Max(a0, b0), Vector3.Max(a1, b1));
        // work is shared across faces, so MaximumTrajectoryIntervals bounds the whole
        // certification; maximumDepth keeps the largest depth estimate seen.
        int work = 0; double maximumDepth = 0;
        foreach (int face in Query(swept0, swept1))
        {
            var result = CertifyFaceTrajectory(face, a0, b0, a1, b1, edge, ref work, ref maximumDepth, attachedRoot);
            if (result.State != SurfaceSweepState.Clear) return result;
        }
        // A clear certificate still reports the largest depth estimate and the work spent.
        return new SurfaceTrajectoryCertificate(SurfaceSweepState.Clear, -1, 1, (float)maximumDepth, work);
    }
    /// <summary>
    /// Bisects [0, 1] for one face. Each interval is cleared by a polynomial separation proof or by
    /// a fixed-direction separation check at its two ends. If neither works, the interval is split
    /// until a sampled distance falls below the margin (Hit) or the depth or work limit is hit
    /// (Unresolved).
    /// </summary>
    private SurfaceTrajectoryCertificate CertifyFaceTrajectory(int id, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, ref int work, ref double maximumDepth, int attachedRoot = -1)
    {
        SurfaceFace f = faces[id];
        D3 oldA = D3.From(previous[f.A]), oldB = D3.From(previous[f.B]), oldC = D3.From(previous[f.C]);
        D3 newA = D3.From(current[f.A]), newB = D3.From(current[f.B]), newC = D3.From(current[f.C]);
        D3 startA = D3.From(a0), startB = D3.From(b0), endA = D3.From(a1), endB = D3.From(b1);
        // Smallest projection onto a fixed direction from any triangle corner to either endpoint
        // at time t. All positions move linearly, so for a fixed direction this value is linear in
        // t, and its values at the interval ends bound it everywhere between.
        double Separation(double t, D3 normal)
        {
            D3 a = D3.Lerp(startA, endA, t), b = D3.Lerp(startB, endB, t); double minimum = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                D3 x = i == 0 ? D3.Lerp(oldA, newA, t) : i == 1 ? D3.Lerp(oldB, newB, t) : D3.Lerp(oldC, newC, t);
                minimum = Math.Min(minimum, D3.Dot(a - x, normal));
                if (edge) minimum = Math.Min(minimum, D3.Dot(b - x, normal));
            }
            return minimum;
        }
        var stack = trajectoryStack; int top = 0;
        stack[top++] = new Interval(0, 1, 0);
        while (top > 0)
        {
            var interval = stack[--top]; double mid = (interval.Lo + interval.Hi) / 2;
            // The shared work limit is checked before an interval is counted.
            if (work >= MaximumTrajectoryIntervals) return new(SurfaceSweepState.Unresolved, id, (float)mid, (float)maximumDepth, work);
            work++;
            // Intervals where an attached edge points out of the face need no more work.
            if (edge && attachedRoot >= 0 && AttachedExit(id, a0, b0, a1, b1, attachedRoot, interval.Lo, interval.Hi)) continue;
            double outerMargin = MarginAt(interval.Hi, attachedRoot);
            // Proofs use the margin at the interval's end minus Tolerance; the margin at its start
            // is added only when the margin grows.
            if (ExteriorPlaneSeparated(oldA, oldB, oldC, newA, newB, newC, startA, endA, startB, endB, edge,
                interval.Lo, interval.Hi, outerMargin - Tolerance,
                GrowingMargin ? MarginAt(interval.Lo, attachedRoot) - Tolerance : double.NaN)) continue;
            if (edge && MovingEdgeAxisSeparated(oldA, oldB, oldC, newA, newB, newC, startA, endA, startB, endB,
                interval.Lo, interval.Hi, outerMargin - Tolerance, GrowingMargin ? MarginAt(interval.Lo, attachedRoot) - Tolerance : double.NaN)) continue;
            // No proof succeeded, so the exact distance is sampled at the interval midpoint.
            ChargeSample();
            D3 oa = D3.Lerp(oldA, newA, mid), ob = D3.Lerp(oldB, newB, mid), oc = D3.Lerp(oldC, newC, mid);
            D3 pa = D3.Lerp(startA, endA, mid), pb = D3.Lerp(startB, endB, mid);
            D3 q, bary, onEdge;
            if (edge) q = SegmentTriangle(pa, pb, oa, ob, oc, out bary, out _, out onEdge);
            else { q = ClosestTriangle(pa, oa, ob, oc, out bary); onEdge = pa; }
            // Unit normal of the face at the midpoint, used for the depth estimate and as a
            // fallback direction.
            D3 delta = onEdge - q; double d = delta.Length; D3 basis = D3.Cross(ob - oa, oc - oa); basis /= basis.Length;
            // Depth estimate: margin minus the signed gap along the face normal, kept as a maximum
            // over all samples.
            maximumDepth = Math.Max(maximumDepth, MarginAt(mid, attachedRoot) - D3.Dot(delta, basis));
            // An unsigned distance below margin minus Tolerance is reported as a Hit at the
            // midpoint.
            if (d < MarginAt(mid, attachedRoot) - Tolerance) return new(SurfaceSweepState.Hit, id, (float)mid, (float)maximumDepth, work);
            // An axis through the corner with the largest barycentric weight can still clear the
            // interval.
            if (edge && MovingVertexEdgeAxisSeparated(oldA, oldB, oldC, newA, newB, newC, startA, endA,
                startB, endB, bary, interval.Lo, interval.Hi,
                outerMargin - Tolerance, GrowingMargin ? MarginAt(interval.Lo, attachedRoot) - Tolerance : double.NaN)) continue;
            // Direction from the surface point to the sample point, or the face normal when they
            // coincide.
            D3 tangent = d > 1e-14 ? delta / d : basis;
            // Triangle and segment are convex hulls of their vertices, so corner-to-endpoint
            // projections bound the true gap along this fixed direction. With a growing margin the
            // margin at each end is subtracted first.
            double lower = GrowingMargin
                ? Math.Min(Separation(interval.Lo, tangent) - MarginAt(interval.Lo, attachedRoot), Separation(interval.Hi, tangent) - MarginAt(interval.Hi, attachedRoot))
                : Math.Min(Separation(interval.Lo, tangent), Separation(interval.Hi, tangent));
            double required = GrowingMargin ? 0 : MarginAt(1, attachedRoot);
            // Cleared when the bound reaches the required margin, less Tolerance, with 1e-12 to
            // spare.
            if (lower >= required - Tolerance + 1e-12) continue;
            // Depth 24 is the finest split allowed before giving up.
            if (interval.Depth >= 24) return new(SurfaceSweepState.Unresolved, id, (float)mid, (float)maximumDepth, work);
            // The later half is pushed first, so the earlier half is examined first.
            stack[top++] = new Interval(mid, interval.Hi, interval.Depth + 1);
            stack[top++] = new Interval(interval.Lo, mid, interval.Depth + 1);
        }
        return new(SurfaceSweepState.Clear, -1, 1, (float)maximumDepth, work);
    }
    /// <summary>
    /// For an attached edge, tests whether the vector from the fixed endpoint to the free one keeps
    /// a strictly positive dot product with the face's unnormalized normal over [lo, hi]. When it
    /// does, the face is skipped. With lo = hi the check is made at that single time.
    /// </summary>
    private bool AttachedExit(int id, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, int root, double lo, double hi)
    {
        SurfaceFace f = faces[id];
        D3 oa = D3.From(previous[f.A]), ob = D3.From(previous[f.B]), oc = D3.From(previous[f.C]);
        D3 na = D3.From(current[f.A]), nb = D3.From(current[f.B]), nc = D3.From(current[f.C]);
        D3 eab = ob - oa, eac = oc - oa, dab = nb - na - eab, dac = nc - na - eac;
        // The face normal as the quadratic n0 + n1 t + n2 t², from linearly moving edges.
        D3 n0 = D3.Cross(eab, eac), n1 = D3.Cross(dab, eac) + D3.Cross(eab, dac), n2 = D3.Cross(dab, dac);
        // attachedRoot 0 means a is fixed, so rest is b0 - a0; attachedRoot 1 gives a0 - b0.
        D3 rest = root == 0 ? D3.From(b0) - D3.From(a0) : D3.From(a0) - D3.From(b0);
        D3 motion = (root == 0 ? D3.From(b1) - D3.From(a1) : D3.From(a1) - D3.From(b1)) - rest;
        // The edge vector is linear and the normal quadratic, so their dot product is the cubic c0
        // + c1 t + c2 t² + c3 t³.
        double c0 = D3.Dot(rest, n0), c1 = D3.Dot(motion, n0) + D3.Dot(rest, n1), c2 = D3.Dot(motion, n1) + D3.Dot(rest, n2), c3 = D3.Dot(motion, n2);
        // Rewrites the cubic in u over [0, 1], where t = lo + u (hi - lo).
        double h = hi - lo, v0 = c0 + lo * (c1 + lo * (c2 + lo * c3)), v1 = h * (c1 + lo * (2 * c2 + lo * 3 * c3)), v2 = h * h * (c2 + 3 * lo * c3), v3 = h * h * h * c3;
        // The smallest cubic Bernstein coefficient is a lower bound for the cubic over the
        // interval.
        double lowerExit = Math.Min(Math.Min(v0, v0 + v1 / 3), Math.Min(v0 + 2 * v1 / 3 + v2 / 3, v0 + v1 + v2 + v3));
        double eps = 1e-14 * (Math.Abs(c0) + Math.Abs(c1) + Math.Abs(c2) + Math.Abs(c3) + 1e-15);
        // The bound must exceed a rounding margin by 1e-12 to prove positivity.
        return lowerExit - eps > 1e-12;
    }
    /// <summary>
    /// Lower bound of a cubic minus a linearly varying margin, both over one interval. c0..c3 are
    /// the cubic's Bernstein coefficients and lo, hi here are the margins at the interval's ends.
    /// The margin's own Bernstein coefficients, each scaled by normUpper, are subtracted pairwise
    /// and the minimum is taken. Negative margins are clamped to zero.
    /// </summary>
    private static double CubicGrowingMarginMinimum(double c0, double c1, double c2, double c3, double normUpper, double lo, double hi)
    {
        lo = Math.Max(0, lo); hi = Math.Max(0, hi);
        double h = hi - lo, min = Math.Min(Math.Min(c0 - lo * normUpper, c1 - (lo + h / 3) * normUpper), Math.Min(c2 - (lo + 2 * h / 3) * normUpper, c3 - hi * normUpper));
        return min;
    }
    /// <summary>
    /// Quartic version of the bound above, with margin coefficients at quarter steps.
    /// </summary>
    private static double QuarticGrowingMarginMinimum(double c0, double c1, double c2, double c3, double c4, double normUpper, double lo, double hi)
    {
        lo = Math.Max(0, lo); hi = Math.Max(0, hi);
        double h = hi - lo;
        return Math.Min(Math.Min(c0 - lo * normUpper, c1 - (lo + h * .25) * normUpper), Math.Min(c2 - (lo + h * .5) * normUpper, Math.Min(c3 - (lo + h * .75) * normUpper, c4 - hi * normUpper)));
    }
    /// <summary>
    /// Separating-axis proof over [lo, hi] using a moving axis perpendicular to the edge, in the
    /// plane through the edge and the triangle corner with the largest barycentric weight. It
    /// succeeds only if every triangle corner is at least the clearance behind both edge endpoints
    /// along that axis.
    /// </summary>
    private static bool MovingVertexEdgeAxisSeparated(D3 a0, D3 b0, D3 c0, D3 a1, D3 b1, D3 c1, D3 p0, D3 p1, D3 q0, D3 q1,
        D3 bary, double lo, double hi, double clearance, double clearanceLo = double.NaN)
    {
        // Corner with the largest barycentric weight; ties prefer A, then B.
        int apex = bary.X >= bary.Y && bary.X >= bary.Z ? 0 : bary.Y >= bary.Z ? 1 : 2;
        D3 u0 = apex == 0 ? a0 : apex == 1 ? b0 : c0, u1 = apex == 0 ? a1 : apex == 1 ? b1 : c1;
        // ed is the edge direction and w the vector from the corner to the edge start, each split
        // into a start value and a linear change.
        D3 ed0 = q0 - p0, ed1 = q1 - p1 - ed0, w0 = p0 - u0, v0 = p1 - p0 - (u1 - u0);
        D3 z0 = D3.Cross(w0, ed0), z1 = D3.Cross(w0, ed1) + D3.Cross(v0, ed0), z2 = D3.Cross(v0, ed1);
        // The axis ed × (w × ed) equals w |ed|² - ed (ed · w), the part of w perpendicular to the
        // edge, scaled. It is a cubic in t.
        D3 new0 = D3.Cross(ed0, z0), new1 = D3.Cross(ed0, z1) + D3.Cross(ed1, z0), new2 = D3.Cross(ed0, z2) + D3.Cross(ed1, z1), new3 = D3.Cross(ed1, z2);
        double h = hi - lo;
        // The axis rewritten in u over [0, 1] for the interval.
        D3 a = new0 + new1 * lo + new2 * (lo * lo) + new3 * (lo * lo * lo);
        D3 b = (new1 + new2 * (2 * lo) + new3 * (3 * lo * lo)) * h;
        D3 c = (new2 + new3 * (3 * lo)) * (h * h);
        D3 d = new3 * (h * h * h);
        // The axis stays in the convex hull of its Bernstein control points, so its length is at
        // most the largest control point length.
        double upper = Math.Max(Math.Max(a.Length, (a + b / 3).Length), Math.Max((a + b * (2d / 3) + c / 3).Length, (a + b + c + d).Length));
        upper += 1e-14 * (new0.Length + new1.Length + new2.Length + new3.Length + 1e-15);
        // A nearly vanishing axis cannot prove anything.
        if (!double.IsFinite(upper) || upper <= 1e-14) return false;
        // Clearance is compared with the axis dot product unnormalized, so it is scaled by the
        // axis length bound.
        double required = Math.Max(0d, clearance) * upper;
        // Every pair of triangle corner and edge endpoint must pass for the proof to hold.
        for (int apexSide = 0; apexSide < 3; apexSide++)
        {
            D3 vertex0 = apexSide == 0 ? a0 : apexSide == 1 ? b0 : c0;
            D3 vertex1 = apexSide == 0 ? a1 : apexSide == 1 ? b1 : c1;
            for (int side = 0; side < 2; side++)
            {
                D3 e0 = side == 0 ? p0 : q0, e1 = side == 0 ? p1 : q1, diff = e0 - vertex0;
                D3 drift = e1 - e0 - (vertex1 - vertex0);
                // Relative position is linear and the axis cubic, so their dot product is a
                // quartic in t.
                double k0 = D3.Dot(diff, new0), k1 = D3.Dot(drift, new0) + D3.Dot(diff, new1), k2 = D3.Dot(drift, new1) + D3.Dot(diff, new2), k3 = D3.Dot(drift, new2) + D3.Dot(diff, new3), k4 = D3.Dot(drift, new3);
                // Power coefficients on [lo, hi], then the quartic Bernstein lower bound.
                double s0 = k0 + lo * (k1 + lo * (k2 + lo * (k3 + lo * k4)));
                double s1 = h * (k1 + lo * (2 * k2 + lo * (3 * k3 + lo * 4 * k4)));
                double s2 = h * h * (k2 + lo * (3 * k3 + lo * 6 * k4));
                double s3 = h * h * h * (k3 + lo * 4 * k4);
                double s4 = h * h * h * h * k4;
                // The smallest quartic Bernstein coefficient bounds the quartic over the interval.
                double min = Math.Min(Math.Min(s0, s0 + s1 * .25), Math.Min(s0 + s1 * .5 + s2 / 6, Math.Min(s0 + s1 * .75 + s2 * .5 + s3 * .25, s0 + s1 + s2 + s3 + s4)));
                // With a growing margin the margin is subtracted inside the bound and the result
                // is compared with zero.
                if (!double.IsNaN(clearanceLo))
                    min = QuarticGrowingMarginMinimum(s0, s0 + s1 * .25, s0 + s1 * .5 + s2 / 6,
                        s0 + s1 * .75 + s2 * .5 + s3 * .25, s0 + s1 + s2 + s3 + s4,
                        upper, clearanceLo, clearance);
                double eps = 1e-14 * (Math.Abs(k0) + Math.Abs(k1) + Math.Abs(k2) + Math.Abs(k3) + Math.Abs(k4) + 1e-15);
                // One pair that may come within the clearance voids the proof.
                if (min - eps < (double.IsNaN(clearanceLo) ? required : 0d) + 1e-12) return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Proves over [lo, hi] that the moving point, and for an edge both endpoints, stay at least
    /// the clearance above the moving triangle's plane on its exterior side. Passing the margin at
    /// lo in clearanceLo makes the required clearance grow linearly across the interval.
    /// </summary>
    private static bool ExteriorPlaneSeparated(D3 a0, D3 b0, D3 c0, D3 a1, D3 b1, D3 c1, D3 p0, D3 p1, D3 q0, D3 q1, bool edge, double lo, double hi, double clearance,
        double clearanceLo = double.NaN)
    {
        // Upper bound of |ca + cb t + cc t²| over [lo, hi], from the ends and any interior vertex,
        // plus a rounding margin.
        double MaxAxis(double ca, double cb, double cc, double lo, double hi)
        {
            double f(double t) => ca + t * (cb + t * cc);
            double a = Math.Max(Math.Abs(f(lo)), Math.Abs(f(hi)));
            if (cc != 0) { double m = -cb / (2 * cc); if (m > lo && m < hi) a = Math.Max(a, Math.Abs(f(m))); }
            return a + 1e-14 * (Math.Abs(ca) + Math.Abs(cb) + Math.Abs(cc) + 1e-15);
        }
        D3 ab = b0 - a0, ac = c0 - a0, db = b1 - a1 - ab, dc = c1 - a1 - ac;
        // Unnormalized normal as a quadratic in t, from the linearly moving edges.
        D3 c0x = D3.Cross(ab, ac), c1x = D3.Cross(db, ac) + D3.Cross(ab, dc), c2x = D3.Cross(db, dc);
        double cx = MaxAxis(c0x.X, c1x.X, c2x.X, lo, hi), cy = MaxAxis(c0x.Y, c1x.Y, c2x.Y, lo, hi), cz = MaxAxis(c0x.Z, c1x.Z, c2x.Z, lo, hi);
        // Upper bound on the normal's length over the interval.
        double normUpper = Math.Sqrt(cx * cx + cy * cy + cz * cz);
        // Dividing the dot product by a length no larger than normUpper can only raise it, so dot
        // ≥ clearance · normUpper guarantees a plane distance ≥ clearance.
        double required = Math.Max(0, clearance) * normUpper;
        // Checks one moving endpoint against the plane through corner a.
        bool Endpoint(D3 start, D3 end)
        {
            D3 w0 = start - a0, v0 = end - start - (a1 - a0);
            // Relative position is linear and the normal quadratic, so the signed dot product is a
            // cubic.
            double c0 = D3.Dot(w0, c0x), c1 = D3.Dot(v0, c0x) + D3.Dot(w0, c1x), c2 = D3.Dot(v0, c1x) + D3.Dot(w0, c2x), c3 = D3.Dot(v0, c2x);
            double h = hi - lo, a = c0 + lo * (c1 + lo * (c2 + lo * c3)), b = h * (c1 + lo * (2 * c2 + lo * 3 * c3)), c = h * h * (c2 + 3 * lo * c3), d = h * h * h * c3;
            // Smallest cubic Bernstein coefficient over the interval.
            double lower = Math.Min(Math.Min(a, a + b / 3), Math.Min(a + 2 * b / 3 + c / 3, a + b + c + d));
            if (!double.IsNaN(clearanceLo)) lower = CubicGrowingMarginMinimum(a, a + b / 3, a + 2 * b / 3 + c / 3, a + b + c + d, normUpper, clearanceLo, clearance);
            double eps = 1e-14 * (Math.Abs(c0) + Math.Abs(c1) + Math.Abs(c2) + Math.Abs(c3) + 1e-15);
            // The bound must beat the requirement plus a rounding margin and 1e-12.
            return lower - eps >= (double.IsNaN(clearanceLo) ? required : 0d) + 1e-12;
        }
        // A point passes p0, p1 in both slots, so only the first endpoint is checked.
        return Endpoint(p0, p1) && (!edge || Endpoint(q0, q1));
    }
    /// <summary>
    /// Separating-axis proof over [lo, hi] using the cross product of the moving edge with each
    /// moving triangle side. One side whose axis stays nonzero and has every triangle corner at
    /// least the clearance behind both edge endpoints proves the interval clear.
    /// </summary>
    private static bool MovingEdgeAxisSeparated(D3 a0, D3 b0, D3 c0, D3 a1, D3 b1, D3 c1, D3 p0, D3 p1, D3 q0, D3 q1, double lo, double hi, double clearance,
        double clearanceLo = double.NaN)
    {
        // Upper bound of |dy + gd t + gt t²| over [id, hh], from the ends and any interior vertex,
        // plus a rounding margin.
        double Upper(double dy, double gd, double gt, double id, double hh)
        {
            double f(double t) => dy + t * (gd + t * gt);
            double upper = Math.Max(Math.Abs(f(id)), Math.Abs(f(hh)));
            if (gt != 0) { double t = -gd / (2 * gt); if (t > id && t < hh) upper = Math.Max(upper, Math.Abs(f(t))); }
            return upper + 1e-14 * (Math.Abs(dy) + Math.Abs(gd) + Math.Abs(gt) + 1e-15);
        }
        // b is the edge at the start and d its linear change; part is the interval midpoint used
        // to fix the axis sign.
        D3 b = q0 - p0, d = q1 - p1 - b; double part = (lo + hi) / 2;
        for (int apex = 0; apex < 3; apex++)
        {
            D3 start0 = apex == 0 ? a0 : apex == 1 ? b0 : c0, end0 = apex == 0 ? b0 : apex == 1 ? c0 : a0;
            D3 start1 = apex == 0 ? a1 : apex == 1 ? b1 : c1, end1 = apex == 0 ? b1 : apex == 1 ? c1 : a1;
            D3 side0 = end0 - start0, sideDrift = end1 - start1 - side0;
            // Edge × side, a quadratic vector in t.
            D3 c0x = D3.Cross(b, side0), c1x = D3.Cross(d, side0) + D3.Cross(b, sideDrift), c2x = D3.Cross(d, sideDrift);
            D3 axisAtPart = c0x + c1x * part + c2x * (part * part);
            // Flips the axis so the edge's first endpoint lies on its positive side, relative to
            // the side's start at the midpoint.
            if (D3.Dot(D3.Lerp(p0, p1, part) - D3.Lerp(start0, start1, part), axisAtPart) < 0) { c0x *= -1; c1x *= -1; c2x *= -1; }
            // The axis must stay away from zero over the whole interval, otherwise this side is
            // skipped.
            if (!CertifyArea(c0x, c1x, c2x, lo, hi, 0)) continue;
            double ux = Upper(c0x.X, c1x.X, c2x.X, lo, hi), uy = Upper(c0x.Y, c1x.Y, c2x.Y, lo, hi), uz = Upper(c0x.Z, c1x.Z, c2x.Z, lo, hi);
            // Clearance scaled by an upper bound of the axis length, as in ExteriorPlaneSeparated.
            double norm = Math.Sqrt(ux * ux + uy * uy + uz * uz), required = Math.Max(0, clearance) * norm;
            bool ok = true;
            // Every corner must stay behind both endpoints along this axis by the required amount.
            for (int axis = 0; axis < 3 && ok; axis++)
                for (int side = 0; side < 2; side++)
                {
                    D3 vertex0 = axis == 0 ? a0 : axis == 1 ? b0 : c0, vertex1 = axis == 0 ? a1 : axis == 1 ? b1 : c1;
                    D3 p = side == 0 ? p0 : q0, pd = side == 0 ? p1 : q1, w0 = p - vertex0, dw = pd - p - (vertex1 - vertex0);
                    double k0 = D3.Dot(w0, c0x), k1 = D3.Dot(dw, c0x) + D3.Dot(w0, c1x), k2 = D3.Dot(dw, c1x) + D3.Dot(w0, c2x), k3 = D3.Dot(dw, c2x);
                    double h = hi - lo, a = k0 + lo * (k1 + lo * (k2 + lo * k3)), bb = h * (k1 + lo * (2 * k2 + lo * 3 * k3)), cc = h * h * (k2 + 3 * lo * k3), dd = h * h * h * k3;
                    double min = Math.Min(Math.Min(a, a + bb / 3), Math.Min(a + 2 * bb / 3 + cc / 3, a + bb + cc + dd));
                    double eps = 1e-14 * (Math.Abs(k0) + Math.Abs(k1) + Math.Abs(k2) + Math.Abs(k3) + 1e-15);
                    if (!double.IsNaN(clearanceLo)) min = CubicGrowingMarginMinimum(a, a + bb / 3, a + 2 * bb / 3 + cc / 3, a + bb + cc + dd, norm, clearanceLo, clearance);
                    if (min - eps < (double.IsNaN(clearanceLo) ? required : 0d) + 1e-12) { ok = false; break; }
                }
            // A single passing side is enough to prove separation.
            if (ok) return true;
        }
        return false;
    }
    /// <summary>
    /// A point is swept as an edge with both ends equal, with edge-only proofs switched off.
    /// </summary>
    public SurfaceContact SweepPoint(Vector3 start, Vector3 end) => Sweep(start, start, end, end, false);
    public SurfaceContact SweepEdge(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, int attachedRoot = -1) => Sweep(a0, b0, a1, b1, true, attachedRoot);
    /// <summary>
    /// Throws unless the whole trajectory is certified clear, then returns the largest shortfall
    /// below the margin at the end positions, or 0 when every candidate face is at least the margin
    /// away.
    /// </summary>
    private float MeasureResidual(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot = -1)
    {
        RequireNoUnresolvedTrajectory(a0, b0, a1, b1, edge, attachedRoot);
        // Only end positions matter here, so the box covers a1 and b1 alone.
        Vector3 lo = Vector3.Min(a1, b1), hi = Vector3.Max(a1, b1);
        double residual = 0;
        foreach (int face in Query(lo, hi))
        {
            // An attached edge pointing out of a face at t = 1 ignores that face.
            if (edge && attachedRoot >= 0 && AttachedExit(face, a0, b0, a1, b1, attachedRoot, 1, 1)) continue;
            ChargeSample();
            SurfaceFace f = faces[face]; D3 a = D3.From(current[f.A]), b = D3.From(current[f.B]), c = D3.From(current[f.C]);
            D3 q, final;
            if (edge) q = SegmentTriangle(D3.From(a1), D3.From(b1), a, b, c, out _, out _, out final);
            else { q = ClosestTriangle(D3.From(a1), a, b, c, out _); final = D3.From(a1); }
            D3 delta = final - q;
            // Shortfall against the margin at t = 1; negative values leave the residual at zero.
            residual = Math.Max(residual, MarginAt(1, attachedRoot) - delta.Length);
        }
        return (float)residual;
    }
    internal float MeasurePointResidual(Vector3 start, Vector3 end) => MeasureResidual(start, start, end, end, false);
    internal float MeasureEdgeResidual(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, int attachedRoot = -1)
        => MeasureResidual(a0, b0, a1, b1, true, attachedRoot);
    /// <summary>
    /// Builds the end-of-step contact used for a response. The contact point at the same
    /// barycentric weights on the current face, the motion of that point over the step, and the
    /// reported normal carried from the hit-time frame into the t = 1 frame.
    /// </summary>
    private void ContactFrame(SurfaceContact hit, out D3 location, out D3 normal, out D3 motion)
    {
        SurfaceFace f = faces[hit.Face];
        D3 a = D3.From(previous[f.A]), b = D3.From(previous[f.B]), c = D3.From(previous[f.C]);
        D3 wa = D3.From(current[f.A]), wb = D3.From(current[f.B]), wc = D3.From(current[f.C]);
        ContactBasis(hit.Face, D3.From(hit.Barycentric), hit.Time, out D3 tangent0, out D3 normal0, out D3 bitangent0);
        ContactBasis(hit.Face, D3.From(hit.Barycentric), 1, out D3 tangent, out D3 exterior, out D3 bitangent);
        // The reported normal is split into components in the contact frame at hit time, and those
        // components are rebuilt in the frame at t = 1.
        D3 reported = D3.From(hit.Normal);
        // Carry the reported normal from the contact frame at hit time into
        // the frame at the end of the step.
        normal = tangent * D3.Dot(reported, tangent0) + bitangent * D3.Dot(reported, bitangent0) + exterior * D3.Dot(reported, normal0);
        normal /= normal.Length;
        Vector3 bary = hit.Barycentric;
        // Contact point on the current face at the hit's barycentric weights.
        location = wa * bary.X + wb * bary.Y + wc * bary.Z;
        // Displacement of that surface point from the previous frame to the current one.
        motion = location - (a * bary.X + b * bary.Y + c * bary.Z);
        // A carried normal that points more than slightly into the surface is rejected.
        if (D3.Dot(normal, exterior) < -1e-8) throw new ClothContactRejectedException("Transported contact normal changed exterior side");
    }
    /// <summary>
    /// Takes value as the new best only if it has a smaller squared length than the current best
    /// and satisfies every plane, within a rounding allowance.
    /// </summary>
    private static void ConsiderPointMinimum(ReadOnlySpan<PointPlane> planes, D3 value, ref D3 best, ref double bestNorm)
    {
        double norm = value.LengthSquared;
        // Non-finite or no shorter candidates are ignored.
        if (!double.IsFinite(norm) || norm >= bestNorm) return;
        foreach (PointPlane plane in planes)
        {
            double applied = D3.Dot(PlaneNormal(plane), value);
            // Allowance of 64 units of double rounding on the size of the terms in the plane test.
            double rounding = 64 * 2.220446049250313e-16 * (Math.Abs(plane.X * value.X) + Math.Abs(plane.Y * value.Y) + Math.Abs(plane.Z * value.Z) + Math.Abs(plane.Offset));
            // One plane violated beyond the allowance rejects the candidate.
            if (applied < plane.Offset - rounding) return;
        }
        best = value;
        bestNorm = norm;
    }
    /// <summary>
    /// The plane's normal as a vector, without the offset.
    /// </summary>
    private static D3 PlaneNormal(PointPlane plane) => new(plane.X, plane.Y, plane.Z);
    /// <summary>
    /// Makes a point's full trajectory certify clear by adjusting delta, the correction to its end
    /// position. Each failed certification adds a half-space constraint from the deepest witness,
    /// recomputes delta from all constraints, and updates the contact normal and motion. It returns
    /// on the first clear certificate and throws otherwise.
    /// </summary>
    private void ResolvePointTrajectory(Vector3 start, Vector3 proposed, float mass, ref Vector3 delta, ref D3 normal, ref D3 motion)
    {
        // Each pass adds one plane, so eight planes fill the span.
        const int MaximumResponseWitnesses = 8;
        Vector3 original = delta; LastResponseIterations = 0;
        Span<PointPlane> planes = stackalloc PointPlane[MaximumResponseWitnesses]; int planeCount = 0;
        // The first plane keeps at least the initial correction's component along the contact
        // normal.
        if (delta != Vector3.Zero) planes[planeCount++] = new(normal.X, normal.Y, normal.Z, D3.Dot(normal, D3.From(delta)));
        // Passes 0..8; on pass 8 the loop can still return clear, but otherwise it throws before
        // adding a ninth plane.
        for (int pass = 0; pass <= MaximumResponseWitnesses; pass++)
        {
            Vector3 candidate = proposed + delta;
            SurfaceTrajectoryCertificate g = CertifyTrajectory(start, start, candidate, candidate, false);
            LastCertificate = g;
            // A clear certificate for the corrected end position ends the response.
            if (g.State == SurfaceSweepState.Clear) return;
            // Only Hit or Unresolved failures can be repaired, and only while passes and plane
            // slots remain.
            if (pass == MaximumResponseWitnesses || planeCount == MaximumResponseWitnesses || g.State is not (SurfaceSweepState.Hit or SurfaceSweepState.Unresolved)) throw new ClothContactRejectedException($"Uncertified complete surface response: {g}");
            // The chosen witness time must be positive because the correction below is divided by
            // it.
            g = SelectResponseWitness(g, start, start, candidate, candidate, false, mass, 0); double time = g.Time; if (time <= 1e-9) throw new ClothContactRejectedException("Surface initial margin requires explicit initialization");
            ChargeSample();
            SurfaceFace f = faces[g.Face]; D3 a = D3.Lerp(D3.From(previous[f.A]), D3.From(current[f.A]), time), b = D3.Lerp(D3.From(previous[f.B]), D3.From(current[f.B]), time), c = D3.Lerp(D3.From(previous[f.C]), D3.From(current[f.C]), time);
            D3 p = D3.Lerp(D3.From(start), D3.From(candidate), time); D3 q = ClosestTriangle(p, a, b, c, out D3 bary); D3 delta2 = p - q; double d = delta2.Length; D3 reported = FeatureNormal(g.Face, bary, time);
            // A witness behind the surface along its feature normal is rejected, not flipped.
            if (D3.Dot(delta2, reported) < -Tolerance) throw new ClothContactRejectedException("Interval witness is behind paid surface; no ambiguous-side recovery");
            D3 newNormal = d > 1e-14 ? delta2 / d : reported;
            // needed is how far the point must move at the witness time to reach the margin plus
            // Tolerance; a zero weight or no positive shortfall is rejected.
            double needed = MarginAt(time) + Tolerance - d; if (mass <= 1e-12) throw new ClothContactRejectedException("Interval witness is blocked by fixed roots"); if (!(needed > 0)) throw new ClothContactRejectedException("Interval witness does not supply a positive correction");
            // At time t the point sits at start + t (end - start), so moving the end by delta
            // moves it by t·delta; the end must gain needed / t along the normal. Example: needed
            // 0.001 at t = 0.5 requires 0.002.
            planes[planeCount++] = new PointPlane(newNormal.X, newNormal.Y, newNormal.Z, D3.Dot(newNormal, D3.From(delta)) + needed / time);
            // Recomputes delta from every plane gathered so far, not just the newest.
            delta = MinimumPointDisplacement(planes[..planeCount]);
            // Records the witness and resulting correction for this pass.
            responseWitnesses[pass] = new SurfaceResponseWitness(g.Face, (float)time, 0, (float)D3.Dot(delta2, reported), (float)d, (float)needed, newNormal.Float, delta, default);
            // The total change from the initial correction is limited to 0.025 in length.
            if (Vector3.Distance(delta, original) > 0.025f) throw new ClothContactRejectedException("Interval response exceeds private25mm correction bound");
            SurfaceContact contact = new(SurfaceSweepState.Hit, g.Face, (float)time, newNormal.Float, bary.Float, 0, pass + 1);
            // Normal and motion are refreshed from the new witness for the caller's response.
            ContactFrame(contact, out _, out normal, out motion); LastResponseIterations = pass + 1; if (stepBudgetActive) StepResponseWitnesses++;
        }
    }
    /// <summary>
    /// Edge and point version of the trajectory response. Each failed certification yields a
    /// witness whose shortfall is divided by its time and split between the two endpoints by
    /// barycentric weight and inverse mass. The corrections accumulate until the trajectory
    /// certifies clear, or a limit throws.
    /// </summary>
    private void ResolveCompleteTrajectory(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge,
        float massA, float massB, ref Vector3 deltaA, ref Vector3 deltaB, ref D3 normal, ref D3 motion, int attachedRoot = -1)
    {
        Vector3 originalA = deltaA, originalB = deltaB; LastResponseIterations = 0;
        // Up to eight corrections; the ninth certification must be clear or the method throws.
        for (int pass = 0; pass <= 8; pass++)
        {
            Vector3 candidateA = a1 + deltaA, candidateB = b1 + deltaB;
            var g = CertifyTrajectory(a0, b0, candidateA, candidateB, edge, attachedRoot);
            LastCertificate = g;
            if (g.State == SurfaceSweepState.Clear) return;
            if (pass == 8 || g.State is not (SurfaceSweepState.Hit or SurfaceSweepState.Unresolved)) throw new ClothContactRejectedException($"Uncertified complete surface response: {g}");
            // Replaces the first failing face and time with the deepest witness per unit of
            // mobility.
            g = SelectResponseWitness(g, a0, b0, candidateA, candidateB, edge, massA, massB, attachedRoot); double t = g.Time;
            // Witnesses at or near t = 0 cannot be corrected through the end position.
            if (t <= 1e-9) throw new ClothContactRejectedException("Surface initial margin requires explicit initialization");
            ChargeSample();
            SurfaceFace f = faces[g.Face];
            D3 a = D3.Lerp(D3.From(previous[f.A]), D3.From(current[f.A]), t), b = D3.Lerp(D3.From(previous[f.B]), D3.From(current[f.B]), t), c = D3.Lerp(D3.From(previous[f.C]), D3.From(current[f.C]), t);
            D3 pa = D3.Lerp(D3.From(a0), D3.From(candidateA), t), pb = D3.Lerp(D3.From(b0), D3.From(candidateB), t);
            D3 bary, delta, q;
            double along;
            if (edge) q = SegmentTriangle(pa, pb, a, b, c, out bary, out along, out delta);
            else { q = ClosestTriangle(pa, a, b, c, out bary); delta = pa; along = 0; }
            D3 displacement = delta - q; double d = displacement.Length;
            D3 reported = FeatureNormal(g.Face, bary, t);
            // Witnesses behind the surface along the feature normal are rejected.
            if (D3.Dot(displacement, reported) < -Tolerance) throw new ClothContactRejectedException("Interval witness is behind paid surface; no ambiguous-side recovery");
            D3 signedNormal = d > 1e-14 ? displacement / d : reported;
            // Shortfall at time t below the margin plus Tolerance.
            double needed = MarginAt(t, attachedRoot) + Tolerance - d;
            // The contact point is (1 - along) a + along b, so these weights give its response to
            // moving each endpoint; masses are inverse masses.
            double weightA = 1 - along, weightB = edge ? along : 0; double denominator = weightA * weightA * massA + weightB * weightB * massB;
            if (denominator <= 1e-12) throw new ClothContactRejectedException("Interval witness is blocked by fixed roots");
            if (!(needed > 0)) throw new ClothContactRejectedException("Interval witness does not supply a positive correction");
            // Each endpoint moves by n · (needed / t) · w · m / (wA² mA + wB² mB). Example: along
            // 0.25, equal masses 1 and needed / t 0.002 give 0.0024 for a and 0.0008 for b, moving
            // the contact point by 0.75·0.0024 + 0.25·0.0008 = 0.002.
            if (massA > 0) deltaA += (signedNormal * (needed / t * weightA * massA / denominator)).Float;
            if (massB > 0) deltaB += (signedNormal * (needed / t * weightB * massB / denominator)).Float;
            responseWitnesses[pass] = new SurfaceResponseWitness(g.Face, (float)t, (float)along, (float)D3.Dot(displacement, reported), (float)d, (float)needed, signedNormal.Float, deltaA, deltaB);
            // Either endpoint's total change over the initial correction is limited to 0.025.
            if (Vector3.Distance(deltaA, originalA) > 0.025f || Vector3.Distance(deltaB, originalB) > 0.025f) throw new ClothContactRejectedException("Interval response exceeds private25mm correction bound");
            SurfaceContact hit = new(SurfaceSweepState.Hit, g.Face, (float)t, signedNormal.Float, bary.Float, (float)along, pass + 1);
            // Refreshes the normal and motion the caller returns from the latest witness.
            ContactFrame(hit, out _, out normal, out motion);
            LastResponseIterations = pass + 1;
            if (stepBudgetActive) StepResponseWitnesses++;
        }
    }
    /// <summary>
    /// Searches candidate faces at the certificate's time and at eight fixed times 1/8..1. It
    /// returns a copy of the certificate with the face and time of the sample needing the largest
    /// correction per unit of mobility. If no sample needs correction, the certificate comes back
    /// unchanged.
    /// </summary>
    private SurfaceTrajectoryCertificate SelectResponseWitness(SurfaceTrajectoryCertificate first, Vector3 a0, Vector3 b0,
        Vector3 a1, Vector3 b1, bool edge, float massA, float massB, int attachedRoot = -1)
    {
        // A sample must need more than zero correction to replace the certificate's own face and
        // time.
        SurfaceTrajectoryCertificate selected = first; double largestInverseRate = 0;
        Vector3 swept0 = Vector3.Min(Vector3.Min(a0, b0), Vector3.Min(a1, b1)), swept1 = Vector3.Max(Vector3.Max(a0, b0), Vector3.Max(a1, b1));
        foreach (int face in Query(swept0, swept1))
        {
            // Faces that an attached edge points out of for the whole step are skipped.
            if (edge && attachedRoot >= 0 && AttachedExit(face, a0, b0, a1, b1, attachedRoot, 0, 1)) continue;
            SurfaceFace f = faces[face];
            // Sample the certificate time and eight fixed times; keep the witness
            // needing the largest correction per unit of mobility.
            for (int sample = 0; sample <= 8; sample++)
            {
                // Sample 0 reuses the certificate's time; samples 1..8 are at k / 8.
                double time = sample == 0 ? first.Time : sample / 8d;
                if (time <= 1e-9) continue;
                // A fixed time equal to the certificate's time is not sampled twice.
                if (sample > 0 && time == first.Time) continue;
                ChargeSample();
                D3 oa = D3.Lerp(D3.From(previous[f.A]), D3.From(current[f.A]), time), ob = D3.Lerp(D3.From(previous[f.B]), D3.From(current[f.B]), time), oc = D3.Lerp(D3.From(previous[f.C]), D3.From(current[f.C]), time);
                D3 pa = D3.Lerp(D3.From(a0), D3.From(a1), time), pb = D3.Lerp(D3.From(b0), D3.From(b1), time);
                D3 q, point, barycentric; double along;
                if (edge) q = SegmentTriangle(pa, pb, oa, ob, oc, out barycentric, out along, out point);
                else { q = ClosestTriangle(pa, oa, ob, oc, out barycentric); point = pa; along = 0; }
                D3 displacement = point - q; double distance = displacement.Length;
                double needed = MarginAt(time, attachedRoot) + Tolerance - distance;
                // Samples already at or beyond the margin plus Tolerance need no correction.
                if (needed <= 0) continue;
                D3 reported = FeatureNormal(face, barycentric, time);
                // Samples behind the surface are ignored here, not rejected.
                if (D3.Dot(displacement, reported) < -Tolerance) continue;
                double weightA = 1 - along, weightB = edge ? along : 0, denominator = weightA * weightA * massA + weightB * weightB * massB;
                // Samples whose contact point cannot move, because of fixed endpoints, are
                // skipped.
                if (denominator <= 1e-12) continue;
                // Correction per unit of endpoint mobility, larger when the time is early or the
                // point is hard to move.
                double inverseRate = needed / (time * Math.Sqrt(denominator));
                if (inverseRate > largestInverseRate)
                {
                    largestInverseRate = inverseRate;
                    // Keeps the certificate's state and counters and replaces only the face and
                    // time.
                    selected = first with { Face = face, Time = (float)time };
                }
            }
        }
        return selected;
    }
    /// <summary>
    /// Leaves resolved results as they are. An Unresolved sweep is redone face by face, and a face
    /// still unresolved after advancement gets interval bisection, with the earliest result kept
    /// under the same tie rule as Sweep.
    /// </summary>
    private SurfaceContact ResolveSearchUncertainty(SurfaceContact search, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot = -1)
    {
        // Only an Unresolved search needs the slower fallback.
        if (search.State != SurfaceSweepState.Unresolved) return search;
        Vector3 swept0 = Vector3.Min(Vector3.Min(a0, b0), Vector3.Min(a1, b1)), swept1 = Vector3.Max(Vector3.Max(a0, b0), Vector3.Max(a1, b1));
        SurfaceContact found = new(SurfaceSweepState.Clear, -1, 1, default, default, 0, 0); int work = 0;
        foreach (int face in Query(swept0, swept1))
        {
            SurfaceContact result = SweepFace(face, a0, b0, a1, b1, edge, attachedRoot);
            // Bisection work is shared across all faces through work.
            if (result.State == SurfaceSweepState.Unresolved) result = FirstIntervalContact(face, a0, b0, a1, b1, edge, attachedRoot, ref work);
            if (result.State != SurfaceSweepState.Clear && (found.State == SurfaceSweepState.Clear || result.Time < found.Time || (result.Time == found.Time && result.State != SurfaceSweepState.Hit && found.State == SurfaceSweepState.Hit))) found = result;
        }
        LastSweep = found;
        return found;
    }
    /// <summary>
    /// Interval bisection for the earliest time within one step at which a point or edge comes
    /// inside one face's margin. Intervals are cleared by the same proofs as certification, and
    /// sampling is narrowed until an interval is short enough to name a contact time at its
    /// midpoint.
    /// </summary>
    private SurfaceContact FirstIntervalContact(int id, Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, bool edge, int attachedRoot, ref int work)
    {
        SurfaceFace f = faces[id];
        D3 wa0 = D3.From(previous[f.A]), wb0 = D3.From(previous[f.B]), wc0 = D3.From(previous[f.C]);
        D3 wa1 = D3.From(current[f.A]), wb1 = D3.From(current[f.B]), wc1 = D3.From(current[f.C]);
        D3 pa0 = D3.From(a0), pb0 = D3.From(b0), pa1 = D3.From(a1), pb1 = D3.From(b1);
        // Fixed-direction separation at time t less the margin at t, linear in t apart from the
        // margin term.
        double Separation(double t, D3 normal)
        {
            D3 a = D3.Lerp(pa0, pa1, t), b = D3.Lerp(pb0, pb1, t); double minimum = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                D3 c = i == 0 ? D3.Lerp(wa0, wa1, t) : i == 1 ? D3.Lerp(wb0, wb1, t) : D3.Lerp(wc0, wc1, t);
                minimum = Math.Min(minimum, D3.Dot(a - c, normal));
                if (edge) minimum = Math.Min(minimum, D3.Dot(b - c, normal));
            }
            return minimum - MarginAt(t, attachedRoot);
        }
        // Upper bound on how fast the gap can change: largest endpoint motion plus largest corner
        // motion plus the total margin change.
        double motionBound = Math.Max((pa1 - pa0).Length, (pb1 - pb0).Length) + Math.Max((wa1 - wa0).Length, Math.Max((wb1 - wb0).Length, (wc1 - wc0).Length)) + Math.Abs(MarginAt(1, attachedRoot) - MarginAt(0, attachedRoot));
        // The earlier half is examined first at each split, so the first contact returned is the
        // earliest one found.
        int top = 0; trajectoryStack[top++] = new Interval(0, 1, 0);
        while (top > 0)
        {
            var interval = trajectoryStack[--top]; double mid = (interval.Lo + interval.Hi) / 2;
            // When the work limit is hit, Unresolved is reported at the start of the current
            // interval.
            if (work >= MaximumTrajectoryIntervals) return new SurfaceContact(SurfaceSweepState.Unresolved, id, (float)interval.Lo, default, default, 0, work);
            work++;
            if (edge && attachedRoot >= 0 && AttachedExit(id, a0, b0, a1, b1, attachedRoot, interval.Lo, interval.Hi)) continue;
            double intervalOuterMargin = MarginAt(interval.Hi, attachedRoot);
            if (ExteriorPlaneSeparated(wa0, wb0, wc0, wa1, wb1, wc1, pa0, pa1, pb0, pb1, edge, interval.Lo, interval.Hi,
                intervalOuterMargin - Tolerance,
                GrowingMargin ? MarginAt(interval.Lo, attachedRoot) - Tolerance : double.NaN)) continue;
            if (edge && MovingEdgeAxisSeparated(wa0, wb0, wc0, wa1, wb1, wc1, pa0, pa1, pb0, pb1, interval.Lo, interval.Hi,
                intervalOuterMargin - Tolerance, GrowingMargin ? MarginAt(interval.Lo, attachedRoot) - Tolerance : double.NaN)) continue;
            ChargeSample();
            D3 a = D3.Lerp(wa0, wa1, mid), b = D3.Lerp(wb0, wb1, mid), c = D3.Lerp(wc0, wc1, mid), pa = D3.Lerp(pa0, pa1, mid), pb = D3.Lerp(pb0, pb1, mid);
            D3 closest, bary, onEdge; double along;
            if (edge) closest = SegmentTriangle(pa, pb, a, b, c, out bary, out along, out onEdge);
            else { closest = ClosestTriangle(pa, a, b, c, out bary); onEdge = pa; along = 0; }
            D3 delta = onEdge - closest;
            double d = delta.Length; D3 reported = FeatureNormal(id, bary, mid), normal = d > 1e-14 ? delta / d : reported;
            double projected = D3.Dot(delta, reported);
            if (edge && MovingVertexEdgeAxisSeparated(wa0, wb0, wc0, wa1, wb1, wc1, pa0, pa1, pb0, pb1,
                bary, interval.Lo, interval.Hi, intervalOuterMargin - Tolerance,
                GrowingMargin ? MarginAt(interval.Lo, attachedRoot) - Tolerance : double.NaN)) continue;
            // Gap beyond the margin along the sampled direction at the interval's two ends.
            double low = Math.Min(Separation(interval.Lo, normal), Separation(interval.Hi, normal));
            // Cleared when that gap is at least -Tolerance plus 1e-12.
            if (low >= -Tolerance + 1e-12) continue;
            // An interval so short the gap changes by at most 5e-7, with the sample inside the
            // margin, fixes the contact time. Example: motionBound 0.05 is first met at width
            // 1/2^17, giving 3.8e-7.
            if ((interval.Hi - interval.Lo) * motionBound <= 5e-7f && d <= MarginAt(mid, attachedRoot) + Tolerance)
            {
                // A point behind this face that is outside a closer face of the same component is
                // reported against that closer face.
                if (projected < -Tolerance && CloserExterior(id, onEdge, mid, d, out NearestExterior nearest))
                    return new SurfaceContact(SurfaceSweepState.Hit, nearest.Face, (float)mid, nearest.Normal.Float, nearest.Barycentric.Float, (float)along, work);
                // Behind the feature is Inverted with the feature normal; otherwise Hit with the
                // direction to the point.
                return new(projected < -Tolerance ? SurfaceSweepState.Inverted : SurfaceSweepState.Hit, id, (float)mid, (projected >= 0 ? normal : reported).Float, bary.Float, (float)along, work);
            }
            // Depth 24 reached without a decision reports Unresolved at the interval start.
            if (interval.Depth >= 24) return new(SurfaceSweepState.Unresolved, id, (float)interval.Lo, normal.Float, bary.Float, (float)along, work);
            // The later half is pushed first so the earlier half is popped next.
            trajectoryStack[top++] = new Interval(mid, interval.Hi, interval.Depth + 1);
            trajectoryStack[top++] = new Interval(interval.Lo, mid, interval.Depth + 1);
        }
        return new SurfaceContact(SurfaceSweepState.Clear, -1, 1, default, default, 0, work);
    }
    /// <summary>
    /// Static proof at the end of the step that a point, or both ends of an edge on the same side,
    /// lie farther than the clearance from the face plane. Either side of the plane counts.
    /// </summary>
    private static bool CurrentPlaneSeparated(D3 a, D3 b, bool edge, in CurrentGeometry g, double clearance)
    {
        // Plane distance times |N| is compared, so the clearance is scaled by |N|. Example: |N| =
        // 2 and clearance 0.01 give a bound of 0.02.
        double bound = clearance * Math.Sqrt(g.NN);
        int c = CurrentPlaneSeparationCode(a, in g, bound);
        // An edge with ends on different sides, or one end within the band, is not separated.
        return c != 0 && (!edge || CurrentPlaneSeparationCode(b, in g, bound) == c);
    }
    /// <summary>
    /// Returns +1 or -1 when p is clearly above or below the band of half-width bound around the
    /// plane, and 0 when inside it or within rounding of its edge.
    /// </summary>
    private static int CurrentPlaneSeparationCode(D3 p, in CurrentGeometry g, double bound)
    {
        D3 relative = p - g.A;
        double x = relative.X * g.N.X, y = relative.Y * g.N.Y, z = relative.Z * g.N.Z, dot = x + y + z;
        // Inside the band there is no separation.
        if (dot <= bound && dot >= -bound) return 0;
        // Values just outside the band but within the rounding allowance also give 0.
        double rounding = 1e-14 * (Math.Abs(x) + Math.Abs(y) + Math.Abs(z) + bound + 1e-15);
        return dot > bound + rounding ? 1 : dot < -bound - rounding ? -1 : 0;
    }
    /// <summary>
    /// End-of-step projection of a point or edge out of the surface margin without sweeping. Among
    /// candidate faces within margin, it keeps the one needing the largest correction and returns
    /// endpoint corrections split by inverse mass, the normal, and the surface point's velocity.
    /// </summary>
    internal SurfaceProjection ProjectCurrent(Vector3 a, Vector3 b, bool edge, float massA, float massB, float invDt, int attachedRoot = -1)
    {
        if (!float.IsFinite(massA) || !float.IsFinite(massB) || massA < 0 || massB < 0 || !float.IsFinite(invDt) || invDt <= 0) throw new ArgumentException("Invalid current-contact mass or time");
        // best stays Clear with zero corrections when no face needs correction.
        D3 p = D3.From(a), e = D3.From(b); var best = new SurfaceProjection(new(SurfaceSweepState.Clear, -1, 1, default, default, 0, 0), default, default, default, default); double receiverProgress = 0;
        foreach (int face in Query(Vector3.Min(a, b), Vector3.Max(a, b)))
        {
            // Faces an attached edge points out of at t = 1 are skipped.
            if (edge && attachedRoot >= 0 && AttachedExit(face, a, b, a, b, attachedRoot, 1, 1)) continue;
            SurfaceFace f = faces[face]; ref CurrentGeometry g = ref currentGeometry[face];
            // A static plane proof skips the distance computation.
            if (CurrentPlaneSeparated(p, e, edge, in g, MarginAt(1, attachedRoot) + Tolerance)) { CurrentPlaneProofs++; continue; }
            ChargeSample(); CurrentDistanceSamples++;
            D3 q, point, barycentric; double along;
            if (edge) q = SegmentCurrentTriangle(p, e, in g, out barycentric, out along, out point); else { q = ClosestCurrentTriangle(p, in g, out barycentric); point = p; along = 0; }
            D3 displacement = point - q; double d = displacement.Length;
            if (d > MarginAt(1, attachedRoot) + Tolerance) continue;
            D3 reported = FeatureNormal(face, barycentric, 1);
            double projected = D3.Dot(displacement, reported);
            // A point behind this face but outside a closer face of the same component is left to
            // that closer face.
            if (projected < 0 && CloserExterior(face, point, 1, d, out _)) continue;
            // The direction to the point is used when it is on the exterior side; otherwise the
            // feature normal.
            D3 normal = projected >= 0 && d > 1e-14 ? displacement / d : reported;
            // Behind the surface, dot(displacement, normal) is negative, so needed also covers
            // crossing back. Example: projected -0.001 with margin 0.002 gives 0.003 + Tolerance.
            double needed = MarginAt(1, attachedRoot) + Tolerance - D3.Dot(displacement, normal);
            // Only a face needing more correction than the best so far replaces it; corrections
            // are not summed across faces.
            if (needed <= receiverProgress) continue;
            double weightA = 1 - along, weightB = edge ? along : 0, denominator = weightA * weightA * massA + weightB * weightB * massB;
            if (denominator <= 1e-12) throw new ClothContactRejectedException("Current surface contact would displace a fixed root");
            // Split by barycentric weight and inverse mass as in ResolveCompleteTrajectory,
            // without division by time.
            Vector3 correctionA = massA > 0 ? (normal * ((needed * weightA * massA) / denominator)).Float : Vector3.Zero, correctionB = massB > 0 ? (normal * ((needed * weightB * massB) / denominator)).Float : Vector3.Zero;
            if (correctionA.Length() > 0.025f || correctionB.Length() > 0.025f)
                throw new ClothContactRejectedException("Current surface response exceeds25mm correction bound");
            // Surface point at the same barycentric weights in the previous frame; its change to q
            // over the step, times invDt, is the surface velocity.
            D3 previousPoint = D3.From(previous[f.A]) * barycentric.X + D3.From(previous[f.B]) * barycentric.Y + D3.From(previous[f.C]) * barycentric.Z;
            Vector3 velocity = ((q - previousPoint) * invDt).Float;
            best = new SurfaceProjection(new(SurfaceSweepState.Hit, face, 1, normal.Float, barycentric.Float, (float)along, 1), correctionA, correctionB, normal.Float, velocity);
            // Raises the threshold for later faces.
            receiverProgress = needed;
        }
        return best;
    }
    /// <summary>
    /// Largest end-of-step shortfall below the margin over candidate faces. Points behind the
    /// surface count their full depth, unless a closer face of the same component has them on its
    /// exterior side.
    /// </summary>
    internal float MeasureCurrentResidual(Vector3 a, Vector3 b, bool edge, int attachedRoot = -1)
    {
        // An attached edge also reports its free endpoint's own point residual.
        double residual = attachedRoot >= 0 ? MeasureCurrentResidual(attachedRoot == 0 ? b : a, attachedRoot == 0 ? b : a, false, -1) : 0;
        D3 p = D3.From(a), e = D3.From(b);
        foreach (int face in Query(Vector3.Min(a, b), Vector3.Max(a, b)))
        {
            if (edge && attachedRoot >= 0 && AttachedExit(face, a, b, a, b, attachedRoot, 1, 1)) continue;
            _ = faces[face];
            ref CurrentGeometry g = ref currentGeometry[face];
            // Plane-separated faces add nothing and are counted as proofs.
            if (CurrentPlaneSeparated(p, e, edge, in g, MarginAt(1, attachedRoot) + Tolerance)) { CurrentPlaneProofs++; continue; }
            ChargeSample(); CurrentDistanceSamples++;
            D3 q, barycentric, point;
            if (edge) q = SegmentCurrentTriangle(p, e, in g, out barycentric, out _, out point);
            else { q = ClosestCurrentTriangle(p, in g, out barycentric); point = p; }
            D3 displacement = point - q; double d = displacement.Length;
            if (d > MarginAt(1, attachedRoot) + Tolerance) continue;
            D3 normal = FeatureNormal(face, barycentric, 1); double projected = D3.Dot(displacement, normal);
            // Outside the surface the shortfall is margin - d; behind it, margin - projected,
            // which adds the depth behind the surface.
            if (projected >= 0 || !CloserExterior(face, point, 1, d, out _)) residual = Math.Max(residual, MarginAt(1, attachedRoot) - (projected >= 0 ? d : projected));
        }
        return (float)residual;
    }
    /// <summary>
    /// Sweeps a point over the step and, on contact, builds a correction to its end position and
    /// refines it until the whole trajectory certifies clear. Returns the sweep result, the
    /// correction, the normal and the surface velocity at the contact.
    /// </summary>
    internal SurfaceProjection ProjectPoint(Vector3 start, Vector3 end, float inverseMass, float inverseDt)
    {
        if (!float.IsFinite(inverseMass) || inverseMass < 0 || !float.IsFinite(inverseDt) || inverseDt <= 0) throw new ArgumentException("Invalid contact mass or time");
        // Recorded before any work, so they are available if a later step throws.
        LastProposedA1 = end; LastProposedB1 = end;
        // A sweep left Unresolved is redone with interval bisection before its state is read.
        var r = ResolveSearchUncertainty(SweepPoint(start, end), start, start, end, end, false);
        r.RequireResolvedExterior();
        if (r.State == SurfaceSweepState.Clear) return new(r, default, default, default, default);
        D3 loc, n, m;
        ContactFrame(r, out loc, out n, out m);
        // Initial shortfall of the end position below the final thickness, measured along the
        // carried normal from the contact point.
        double needed = thickness + Tolerance - D3.Dot(D3.From(end) - loc, n);
        // A fixed point (inverse mass 0) cannot be pushed.
        if (needed > 0 && inverseMass == 0) throw new ClothContactRejectedException("Surface contact would displace a fixed root");
        Vector3 a = needed > 0 ? (n * needed).Float : Vector3.Zero;
        // Refines the correction, normal and motion until the full trajectory certifies clear.
        ResolvePointTrajectory(start, end, inverseMass, ref a, ref n, ref m);
        return new(r, a, default, n.Float, (m * inverseDt).Float);
    }
    /// <summary>
    /// Sweeps an edge over the step and, on contact, splits an end-of-step correction between its
    /// endpoints by barycentric weight and inverse mass, then refines it until the edge's whole
    /// trajectory certifies clear.
    /// </summary>
    internal SurfaceProjection ProjectEdge(Vector3 a0, Vector3 b0, Vector3 a1, Vector3 b1, float inverseMassA, float inverseMassB, float inverseDt, int attachedRoot = -1)
    {
        if (!float.IsFinite(inverseMassA) || !float.IsFinite(inverseMassB) || inverseMassA < 0 || inverseMassB < 0 || !float.IsFinite(inverseDt) || inverseDt <= 0) throw new ArgumentException("Invalid edge contact mass or time");
        if (attachedRoot >= 0)
        {
            // An attached edge needs inverse mass zero at the fixed endpoint and positive at the
            // other.
            if (attachedRoot > 1 || (attachedRoot == 0 ? inverseMassA : inverseMassB) != 0 || (attachedRoot == 0 ? inverseMassB : inverseMassA) <= 0)
                throw new ArgumentException("Attached edge must have one fixed endpoint");
            Vector3 root = attachedRoot == 0 ? b0 : a0;
            // The free endpoint's own path must certify clear as a point before the edge is swept.
            RequireNoUnresolvedTrajectory(root, root, attachedRoot == 0 ? b1 : a1, attachedRoot == 0 ? b1 : a1, false);
        }
        LastProposedA1 = a1; LastProposedB1 = b1;
        var search = ResolveSearchUncertainty(SweepEdge(a0, b0, a1, b1, attachedRoot), a0, b0, a1, b1, true, attachedRoot);
        search.RequireResolvedExterior();
        if (search.State == SurfaceSweepState.Clear) return new(search, default, default, default, default);
        ContactFrame(search, out D3 location, out D3 normal, out D3 motion);
        double threshold = MarginAt(1, attachedRoot) + Tolerance;
        // Barycentric weights of the contact along the edge at the sweep's EdgeT.
        double e = 1 - search.EdgeT, f = search.EdgeT;
        // The point on the end-of-step edge with the same parameter as the contact.
        D3 echoPoint = D3.From(a1) * e + D3.From(b1) * f;
        // Shortfall of that point below the margin plus Tolerance along the carried normal.
        double needed = threshold - D3.Dot(echoPoint - location, normal);
        double denominator = e * e * inverseMassA + f * f * inverseMassB;
        if (needed > 0 && denominator <= 1e-12) throw new ClothContactRejectedException("Surface edge contact has fixed or unresolved barycentric gradient");
        // Corrections are built only for a positive shortfall and for endpoints that can move.
        Vector3 movedA = needed > 0 && inverseMassA > 0 ? (normal * (needed * e * inverseMassA / denominator)).Float : Vector3.Zero, movedB = needed > 0 && inverseMassB > 0 ? (normal * (needed * f * inverseMassB / denominator)).Float : Vector3.Zero;
        // Refines both corrections, the normal and the motion until the edge's trajectory
        // certifies clear.
        ResolveCompleteTrajectory(a0, b0, a1, b1, true, inverseMassA, inverseMassB, ref movedA, ref movedB, ref normal, ref motion, attachedRoot);
        return new(search, movedA, movedB, normal.Float, (motion * inverseDt).Float);
    }
    /// <summary>
    /// Fine queries accept only finite points and run only inside an open step.
    /// </summary>
    private void FineInput(Vector3 point)
    {
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z)) throw new ArgumentException("Nonfinite fine point");
        if (!stepBudgetActive) throw new InvalidOperationException("Fine point queries require the shared presentation-frame surface budget");
    }
    /// <summary>
    /// Groups faces by component once, in ascending component id, then recomputes each component's
    /// box from current positions whenever a refit has cleared it.
    /// </summary>
    private void PrepareFineBounds()
    {
        // Built only on first use; the face-to-component map is fixed after construction.
        fineComponents ??= [.. faces.Select((f, i) => (Component: faceComponents[i], Face: i))
            .GroupBy(x => x.Component).OrderBy(g => g.Key)
            .Select(g => new FineComponent(g.Key, [.. g.Select(x => x.Face)],
                g.All(x => Enumerable.Range(0, 3).All(j => featureEdges[3 * x.Face + j].Length == 2))))];
        // Bounds survive until RefitBounds or InvalidateFineBounds sets them to null.
        if (fineComponentBounds is not null) return;
        fineComponentBounds = new FineBounds[fineComponents.Length];
        for (int i = 0; i < fineComponents.Length; i++)
        {
            Vector3 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
            foreach (int f in fineComponents[i].Faces)
            {
                SurfaceFace face = faces[f];
                min = Vector3.Min(min, Vector3.Min(current[face.A], Vector3.Min(current[face.B], current[face.C])));
                max = Vector3.Max(max, Vector3.Max(current[face.A], Vector3.Max(current[face.B], current[face.C])));
            }
            fineComponentBounds[i] = new(D3.From(min), D3.From(max));
        }
    }
    /// <summary>
    /// Squared distance from p to the box, zero when p is inside.
    /// </summary>
    private static double FineBoundSquared(D3 p, D3 lo, D3 hi)
    {
        double dx = Math.Max(0, Math.Max(lo.X - p.X, p.X - hi.X));
        double dy = Math.Max(0, Math.Max(lo.Y - p.Y, p.Y - hi.Y));
        double dz = Math.Max(0, Math.Max(lo.Z - p.Z, p.Z - hi.Z));
        return dx * dx + dy * dy + dz * dz;
    }
    /// <summary>
    /// True when FeatureNormal would return a real pseudonormal for this feature: always for
    /// interior points, for edges only when linked, and for corners only with a closed fan.
    /// </summary>
    private bool FineFeatureIsOriented(int face, D3 bary)
    {
        int zero = (bary.X == 0 ? 1 : 0) + (bary.Y == 0 ? 1 : 0) + (bary.Z == 0 ? 1 : 0);
        if (zero == 0) return true;
        // One zero coordinate: the edge opposite that corner, linked or not.
        if (zero == 1) return featureEdges[3 * face + (bary.X == 0 ? 0 : bary.Y == 0 ? 1 : 2)].Length == 2;
        // Two zero coordinates: the corner with the positive weight.
        int vertex = bary.X > 0 ? faces[face].A : bary.Y > 0 ? faces[face].B : faces[face].C;
        return closedVertexFans[vertex];
    }
    /// <summary>
    /// Side test used when the closest feature has no usable normal. It succeeds only if every
    /// vertex of the component is more than thickness + Tolerance behind p along the direction from
    /// the closest point to p, which puts the whole component beyond the margin.
    /// </summary>
    private bool FineComponentSeparated(FineComponent component, D3 p, D3 closest, double distance)
    {
        // A point within the margin cannot be proven separated this way.
        if (distance <= thickness + Tolerance) return false;
        D3 direction = p - closest;
        // direction is unnormalized with length distance, so the requirement is scaled by
        // distance.
        double required = (thickness + Tolerance) * distance;
        foreach (int face in component.Faces)
        {
            SurfaceFace f = faces[face];
            foreach (int v in new[] { f.A, f.B, f.C })
            {
                D3 q = p - D3.From(current[v]);
                double x = direction.X * q.X, y = direction.Y * q.Y, z = direction.Z * q.Z;
                double rounding = 1e-14 * (Math.Abs(x) + Math.Abs(y) + Math.Abs(z) + required + 1e-15);
                // One vertex not far enough behind p along the direction fails the test.
                if (x + y + z <= required + rounding) return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Nearest end-of-step face of one component to p, visiting nearer BVH children first, with
    /// ties broken by the lowest face id. The witness is then signed by the feature normal at that
    /// face, or by the separation test when the feature has no normal.
    /// </summary>
    private FineWitness ClosestFineComponent(FineComponent component, D3 p)
    {
        // Node boxes enclose each face's current positions, so this is a valid lower bound for the
        // search.
        double Bound(Node n) => FineBoundSquared(p, D3.From(n.Min), D3.From(n.Max));
        // Each component search counts as one query.
        StepQueries++;
        int best = -1, stack = 0;
        double bestSq = double.PositiveInfinity; D3 bestBary = default, bestPoint = default;
        nearestTraversal[stack++] = 0;
        while (stack > 0)
        {
            Node n = nodes[nearestTraversal[--stack]];
            // Subtrees farther than the best so far, plus 1e-12 slack, are skipped.
            if (Bound(n) > bestSq + 1e-12) continue;
            if (n.Count == 0)
            {
                double l = Bound(nodes[n.Left]), r = Bound(nodes[n.Right]);
                // The nearer child is pushed last so it is visited first.
                if (l < r) { nearestTraversal[stack++] = n.Right; nearestTraversal[stack++] = n.Left; }
                else { nearestTraversal[stack++] = n.Left; nearestTraversal[stack++] = n.Right; }
                continue;
            }
            for (int k = n.Start; k < n.Start + n.Count; k++)
            {
                int face = order[k]; if (faceComponents[face] != component.Id) continue;
                ChargeSample(); CurrentDistanceSamples++;
                D3 q = ClosestCurrentTriangle(p, in currentGeometry[face], out D3 bary);
                double d2 = (p - q).LengthSquared;
                // Equal distances go to the lower face id so the result does not depend on
                // traversal order.
                if (d2 < bestSq || (d2 == bestSq && face < best)) { bestSq = d2; bestBary = bary; bestPoint = q; best = face; }
            }
        }
        if (best < 0) throw new ClothContactRejectedException("Fine component has no finite closest feature");
        D3 outside = p - bestPoint;
        double distance = Math.Sqrt(bestSq);
        // A seam, boundary edge or open corner gives no trustworthy side.
        if (!FineFeatureIsOriented(best, bestBary))
        {
            // Accepted only if the whole component is clearly on one side; the witness then has a
            // negative response depth and pushes nothing.
            if (FineComponentSeparated(component, p, bestPoint, distance))
                return new FineWitness(component.Id, best, bestPoint, outside / distance, distance, distance, thickness + Tolerance - distance);
            throw new ClothContactRejectedException($"Ambiguous fine closest boundary feature: component{component.Id}, face{best}, closed={component.Closed}");
        }
        D3 outward = FeatureNormal(best, bestBary, 1);
        double projected = D3.Dot(outside, outward);
        // A point almost in the tangent plane of the feature normal has an undetermined side and
        // is rejected.
        if (distance > 1e-12 && Math.Abs(projected) <= 1e-14 * distance) throw new ClothContactRejectedException($"Ambiguous fine closest feature sign: component{component.Id}, face{best}");
        // Negative projection means the point is behind the surface.
        double signed = projected < 0 ? -distance : distance;
        // Behind the surface the direction is flipped to point from p through the surface point
        // toward the exterior.
        D3 direction = distance > 1e-14 ? projected < 0 ? outside * (-1 / distance) : outside / distance : outward;
        // Moving p by Direction · ResponseDepth lands it thickness + Tolerance outside the surface
        // point. Example: signed distance -0.001 and thickness 0.005 move it 0.006 + Tolerance.
        return new FineWitness(component.Id, best, bestPoint, direction, distance, signed, thickness + Tolerance - signed);
    }
    /// <summary>
    /// Fine end-of-step witness for one point. Among components whose box lies within the margin,
    /// it returns the witness with the largest positive response depth, and reports the largest
    /// thickness shortfall through residual. Results are memoized per exact point.
    /// </summary>
    private FineWitness FineCurrentWitness(Vector3 point, out double residual)
    {
        FineInput(point);
        // Float bit patterns make the key exact; any change in a coordinate is a new entry.
        var key = (BitConverter.SingleToInt32Bits(point.X), BitConverter.SingleToInt32Bits(point.Y), BitConverter.SingleToInt32Bits(point.Z));
        // A memo hit returns the stored witness and residual without sampling.
        if (fineWitnessMemo is not null && fineWitnessMemo.TryGetValue(key, out var cached))
        {
            residual = cached.Residual;
            return cached.Witness;
        }
        PrepareFineBounds(); D3 p = D3.From(point); double domain = thickness + Tolerance;
        residual = 0;
        FineWitness witness = new(-1, -1, default, default, 0, 0, 0);
        for (int i = 0; i < fineComponents.Length; i++)
        {
            FineBounds b = fineComponentBounds[i];
            // Components whose box is farther than the margin are skipped.
            if (FineBoundSquared(p, b.Min, b.Max) > domain * domain) continue;
            FineWitness candidate = ClosestFineComponent(fineComponents[i], p);
            // Residual uses thickness without Tolerance and is never negative.
            residual = Math.Max(residual, Math.Max(0, thickness - candidate.SignedDistance));
            // The witness starts with depth 0 and face -1, so only a positive depth replaces it.
            if (candidate.ResponseDepth > witness.ResponseDepth) witness = candidate;
        }
        fineWitnessMemo ??= new Dictionary<(int, int, int), (FineWitness, double)>();
        // Stored only while below capacity; later points are still computed, just not kept.
        if (fineWitnessMemo.Count < FineWitnessMemoCapacity) fineWitnessMemo.Add(key, (witness, residual));
        return witness;
    }
    /// <summary>
    /// Residual part of FineCurrentWitness; the witness itself is discarded.
    /// </summary>
    internal float MeasureFineCurrentResidual(Vector3 point) { double residual; FineCurrentWitness(point, out residual); return (float)residual; }
    /// <summary>
    /// Pushes one point out of every component's margin at the end of the step, with up to eight
    /// passes. Each pass moves it by the deepest witness and keeps Y at or above floorDistance.
    /// Throws if the total movement exceeds 0.025 or if the final residual exceeds 0.0001.
    /// </summary>
    internal FinePointResult ProjectFineCurrentPoint(Vector3 original, float floorDistance = float.NegativeInfinity)
    {
        FineInput(original);
        // The floor must be finite or negative infinity, which means no floor.
        if (!float.IsFinite(floorDistance) && floorDistance != float.NegativeInfinity) throw new ArgumentException("Invalid fine floor");
        Vector3 current = original; int passes = 0, firstFace = -1, firstComponent = -1; float firstDepth = 0, lastResidual = 0; bool measured = false;
        for (int pass = 0; pass < 8; pass++)
        {
            FineWitness c; double residual;
            c = FineCurrentWitness(current, out residual);
            if (pass == 0) { firstFace = c.Face; firstComponent = c.Component; firstDepth = (float)residual; }
            // The point moves only when a witness exists with positive response depth.
            Vector3 replacement = c.Face >= 0 && c.ResponseDepth > 0 ? (D3.From(current) + c.Direction * c.ResponseDepth).Float : current;
            // Clamping Y to the floor is part of the pass.
            replacement.Y = Math.Max(replacement.Y, floorDistance);
            D3 movement = D3.From(replacement) - D3.From(original);
            // Total movement is measured from the original point, not per pass.
            if (!double.IsFinite(movement.LengthSquared) || movement.Length > 0.025f)
                throw new ClothContactRejectedException("Fine point response exceeds25mm total correction bound");
            // A pass that changes nothing ends the loop, and its residual is the final one.
            if (replacement == current) { lastResidual = (float)residual; measured = true; break; }
            current = replacement; passes++;
        }
        // After eight moving passes the residual is measured at the last position.
        if (!measured) lastResidual = MeasureFineCurrentResidual(current);
        // Leftover shortfall above 0.0001 is rejected.
        if (lastResidual > 0.0001f)
            throw new ClothContactRejectedException($"Fine point remains unresolved after{8}passes: residual{lastResidual}");
        return new FinePointResult(current, Vector3.Distance(current, original), passes, lastResidual, firstFace, firstComponent, firstDepth);
    }
    /// <summary>
    /// Double-precision three-vector for the geometry; Float converts back to Vector3 at the
    /// boundaries.
    /// </summary>
    private readonly record struct D3(double X, double Y, double Z)
    {
        public static D3 From(Vector3 v) => new(v.X, v.Y, v.Z);
        public static D3 operator +(D3 a, D3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static D3 operator -(D3 a, D3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static D3 operator *(D3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static D3 operator /(D3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static double Dot(D3 a, D3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public double LengthSquared => Dot(this, this);
        public double Length => Math.Sqrt(LengthSquared);
        public Vector3 Float => new((float)X, (float)Y, (float)Z);
        public static D3 Lerp(D3 a, D3 b, double t) => a + (b - a) * t;
        public static D3 Cross(D3 a, D3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }
}
