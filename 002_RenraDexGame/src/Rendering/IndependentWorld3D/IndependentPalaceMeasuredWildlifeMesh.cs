/*
 * Builds and animates one shared vertex and index buffer for eighteen small winged creatures, two
 * in each of nine rectangular ground zones. The constructor builds two model-space templates with
 * MeshBuilder, one per colour variant. It checks that they share one triangle list and copies that
 * list once per individual with shifted vertex indices. SamplePose turns an individual number and
 * a time into a position, orientation and wing angles. Update turns each pose into five joint
 * matrices and rewrites that individual's block of Vertices from its template, so Vertices hold
 * real data only once Update has run; the constructor calls it once with time zero.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed class IndependentPalaceMeasuredWildlifeMesh
{
    /// <summary>
    /// Each entry is a ground rectangle: X and Z hold the minimum and maximum world X, and Y and W
    /// the minimum and maximum world Z. Individuals 2k and 2k+1 share entry k.
    /// </summary>
    private static readonly Vector4[] Zones =
    [
        new(421.55f, 336.40f, 423.10f, 337.70f),
        new(421.55f, 339.50f, 423.00f, 340.30f),
        new(425.45f, 342.65f, 426.95f, 343.20f),
        new(425.65f, 344.60f, 426.95f, 346.20f),
        new(426.00f, 349.20f, 427.05f, 350.50f),
        new(410.30f, 350.10f, 412.60f, 351.80f),
        new(410.50f, 352.30f, 412.60f, 353.80f),
        new(406.20f, 336.40f, 408.70f, 338.70f),
        new(406.20f, 340.00f, 408.70f, 341.80f)
    ];

    private const float LawnY = 1.425f;
    private const float BaseWingspan = 0.18f;
    private const float HingeX = 0.0035f;
    /// <summary>
    /// Index 0 is the plain variant and index 1 the amber one. Update picks by parity, so even
    /// individuals are plain and odd ones amber.
    /// </summary>
    private readonly TemplateVertex[][] _templates;

    public LoginCityWorldVertex[] Vertices { get; }
    public int[] Indices { get; }
    public int IndividualCount => Zones.Length * 2;
    /// <summary>
    /// Both templates hold 730 vertices, because the builder calls add vertices by slice and ring
    /// counts alone, never by geometry.
    /// </summary>
    public int VerticesPerIndividual => _templates[0].Length;
    /// <summary>
    /// Fixed box whose Y range is LawnY plus 0.25 to 1.5.
    /// </summary>
    public BoundingBox Bounds { get; } = new(new(406.2f, 1.675f, 336.4f), new(427.05f, 2.925f, 353.8f));

    /// <summary>
    /// Heading, Bank and Pitch are radians that Update applies about Y, Z and X. Wingspan is
    /// divided by BaseWingspan to give the body scale. HoverWeight is 1 at rest and 0 in full
    /// flight.
    /// </summary>
    public readonly record struct Pose(
        Vector3 Position,
        float Heading,
        float Bank,
        float Pitch,
        float WingAngle,
        float HindWingAngle,
        float Wingspan,
        float HoverWeight);

    public IndependentPalaceMeasuredWildlifeMesh()
    {
        MeshBuilder common = BuildButterfly(false);
        MeshBuilder rare = BuildButterfly(true);
        // Triangle drops degenerate faces, so the index lists can differ even when vertex counts
        // match. The amber variant squashes its wing outlines, and this check keeps one index
        // buffer valid for both templates.
        if (common.Vertices.Count != rare.Vertices.Count || !common.Indices.SequenceEqual(rare.Indices))
            throw new InvalidOperationException("Wildlife variants must share their bounded topology.");
        _templates = [common.Vertices.ToArray(), rare.Vertices.ToArray()];

        Vertices = new LoginCityWorldVertex[VerticesPerIndividual * IndividualCount];
        Indices = new int[common.Indices.Count * IndividualCount];
        // Each copy of the triangle list is shifted by individual * VerticesPerIndividual, so it
        // addresses that individual's own block of vertices.
        for (int individual = 0; individual < IndividualCount; individual++)
            for (int vertex = 0; vertex < common.Indices.Count; vertex++)
                Indices[individual * common.Indices.Count + vertex] = common.Indices[vertex] +
                    individual * VerticesPerIndividual;
        // Fills Vertices, which start as default values, with the poses at time zero.
        Update(0);
    }

    /// <summary>
    /// Depends only on its arguments, so any moment can be sampled without calling Update. Negative
    /// times are clamped to zero.
    /// </summary>
    public Pose SamplePose(int individual, float seconds)
    {
        if ((uint)individual >= (uint)IndividualCount)
            throw new ArgumentOutOfRangeException(nameof(individual));
        if (!float.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));

        Vector4 zone = Zones[individual / 2];
        double t = Math.Max(0, seconds);
        // Example: individual 0 has an 11.6 s cycle with 9.25 s of flight; individual 3 has 11.6 +
        // 3 * 1.43 = 15.89 s. The last 2.35 s of each cycle is rest, and the 2.173 s offset
        // staggers the individuals.
        double cycle = 11.6 + individual % 5 * 1.43;
        double flight = cycle - 2.35;
        double age = (t + individual * 2.173) % cycle;
        // progress stays at 1 through the rest period, so the creature rests at the point where
        // its next loop begins.
        float progress = (float)Math.Min(1, age / flight);
        // Smoothstep ramps active from 0 to 1 over the first 0.85 s of flight and back over the
        // last 0.85 s, and it is 0 during rest. Height and wing motion therefore blend in and out
        // instead of jumping.
        float active = Smooth((float)age / 0.85f) * Smooth((float)(flight - age) / 0.85f);
        // The quintic 6p^5 - 15p^4 + 10p^3 eases both ends, so each circuit of the ellipse starts
        // and ends at zero speed. Odd individuals then circle the other way.
        float phase = MathF.Tau * (progress * progress * progress *
            (progress * (progress * 6f - 15f) + 10f));
        if ((individual & 1) != 0) phase = -phase;
        float ecologicalPhase = individual * 1.379f;
        // The radii keep a 0.2 margin inside the zone. Zone 0 gives xRadius = 1.55 / 2 - 0.2 =
        // 0.575 around centre X 422.325.
        float xRadius = (zone.Z - zone.X) * 0.5f - 0.2f;
        float yRadius = (zone.W - zone.Y) * 0.5f - 0.2f;
        float centreX = (zone.X + zone.Z) * 0.5f;
        float centreY = (zone.Y + zone.W) * 0.5f;
        float x = centreX + xRadius * MathF.Cos(phase) + 0.02f * MathF.Sin(phase * 2f + ecologicalPhase);
        float z = centreY + yRadius * MathF.Sin(phase) + 0.02f * MathF.Sin(phase * 3f + ecologicalPhase);
        float span = 0.77f + BaseWingspan * MathF.Sin(phase + ecologicalPhase) +
            0.065f * MathF.Sin(phase * 2f - ecologicalPhase);
        float landedSpan = 0.46f + individual % 3 * 0.055f;
        // Phases are reduced modulo Tau in double before the cast to float, so sine arguments stay
        // small and precise at large times.
        float upAndDown = (float)((t * 2.1 + ecologicalPhase) % MathF.Tau);
        // Height blends from landedSpan (0.46 to 0.57 above LawnY) at rest to span in flight, plus
        // a 0.014 bob.
        float y = LawnY + MathHelper.Lerp(landedSpan, span, active) + 0.014f * MathF.Sin(upAndDown);
        // These are the X and Z parts of the ellipse tangent with respect to phase, plus wobble.
        // XNA's CreateRotationY maps +Z to (sin, 0, cos), so Atan2 of them gives a yaw that points
        // model +Z along the path.
        float heading = -xRadius * MathF.Sin(phase) + 0.04f * MathF.Cos(phase * 2f + ecologicalPhase);
        float pitch = yRadius * MathF.Cos(phase) + 0.06f * MathF.Cos(phase * 3f + ecologicalPhase);
        // Odd individuals have a negated phase, which makes the tangent above point backwards.
        // Negating both parts turns the yaw by half a turn to face the real direction of travel.
        if ((individual & 1) != 0) { heading = -heading; pitch = -pitch; }
        // Wingbeat runs at 7.1 to 9.29 cycles per second, set by individual % 4. currentWing
        // swings between -0.57 and 1.07 radians.
        float biologicalPhase = (float)((t * (7.1 + individual % 4 * 0.73) * MathF.Tau + ecologicalPhase) % MathF.Tau);
        float currentWing = 0.25f + 0.82f * MathF.Sin(biologicalPhase);
        float landedBeat = (float)((t * 2.3 + ecologicalPhase) % MathF.Tau);
        // At rest the wing angle settles near 1.19 with a slow sway; in flight it blends to the
        // beat.
        float wing = MathHelper.Lerp(1.19f + 0.065f * MathF.Sin(landedBeat), currentWing, active);
        // Hind wings lag the beat by a 0.8 phase offset only while active. Wingspan ranges from
        // 0.136 to 0.184, set by individual % 7.
        return new(new(x, y, z), MathF.Atan2(heading, pitch), 0.11f * MathF.Sin(phase + ecologicalPhase) * active,
            0.075f * MathF.Sin(phase * 2f + ecologicalPhase) * active, wing,
            wing - 0.12f * MathF.Sin(biologicalPhase + 0.8f) * active,
            0.136f + individual % 7 * 0.008f, 1 - active);
    }

    public void Update(float seconds)
    {
        if (!float.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        // Slot 0 is the body, slots 1 and 3 the left fore and hind wings, and slots 2 and 4 the
        // right ones. These match the joint numbers AddWing stores.
        Span<Matrix> world = stackalloc Matrix[5];
        Span<Matrix> rotation = stackalloc Matrix[5];
        for (int individual = 0; individual < IndividualCount; individual++)
        {
            Pose pose = SamplePose(individual, seconds);
            // XNA multiplies row vectors, so bank applies first, then pitch, then heading.
            Matrix orientation = Matrix.CreateRotationZ(pose.Bank) *
                Matrix.CreateRotationX(pose.Pitch) * Matrix.CreateRotationY(pose.Heading);
            // Example: a Wingspan of 0.136 gives scale 0.136 / 0.18 ≈ 0.756.
            Matrix body = Matrix.CreateScale(pose.Wingspan / BaseWingspan) * orientation *
                Matrix.CreateTranslation(pose.Position);
            world[0] = body;
            rotation[0] = orientation;

            for (int joint = 1; joint <= 4; joint++)
            {
                bool left = joint == 1 || joint == 3;
                float side = left ? -1 : 1;
                float angle = joint <= 2 ? pose.WingAngle : pose.HindWingAngle;
                Vector3 hinge = new(side * HingeX, 0, 0);
                // Negating the angle on the left mirrors the flap, so both wings rise together.
                // Translating by -hinge first makes the rotation pivot at X = ±HingeX, not at the
                // body axis.
                Matrix spin = Matrix.CreateRotationZ(side * angle);
                world[joint] = Matrix.CreateTranslation(-hinge) * spin *
                    Matrix.CreateTranslation(hinge) * body;
                // Normals take rotation only, since the body scale is uniform and translation must
                // not move directions.
                rotation[joint] = spin * orientation;
            }

            TemplateVertex[] template = _templates[individual % 2];
            int destination = individual * VerticesPerIndividual;
            // Every vertex is rebuilt from the unchanged template on each call, so transforms
            // never pile up.
            for (int vertex = 0; vertex < template.Length; vertex++)
            {
                TemplateVertex source = template[vertex];
                LoginCityWorldVertex value = source.Vertex;
                value.Position = Vector3.Transform(value.Position, world[source.Joint]);
                value.Normal = Vector3.TransformNormal(value.Normal, rotation[source.Joint]);
                Vertices[destination + vertex] = value;
            }
        }
    }

    /// <summary>
    /// Clamped smoothstep: 0 below 0, 1 above 1, and an S-curve between.
    /// </summary>
    private static float Smooth(float value)
    {
        value = Math.Clamp(value, 0, 1);
        return value * value * (3 - 2 * value);
    }

    /// <summary>
    /// Joint selects one of the five matrices built in Update.
    /// </summary>
    private readonly record struct TemplateVertex(LoginCityWorldVertex Vertex, int Joint);

    private sealed class MeshBuilder
    {
        /// <summary>
        /// Initial capacities; the 730 vertices of a template fit the first.
        /// </summary>
        public List<TemplateVertex> Vertices { get; } = new(750);
        public List<int> Indices { get; } = new(3500);

        /// <summary>
        /// Returns the new vertex's index for later Triangle calls. The joint defaults to the body.
        /// </summary>
        public int Vertex(Vector3 point, Vector3 normal, Color colour, Vector2 uv, int joint = 0)
        {
            int index = Vertices.Count;
            Vertices.Add(new(new(point, normal, colour, uv, 0, 0), joint));
            return index;
        }

        public void Triangle(int a, int b, int c)
        {
            LoginCityWorldVertex va = Vertices[a].Vertex, vb = Vertices[b].Vertex, vc = Vertices[c].Vertex;
            Vector3 n = Vector3.Cross(vb.Position - va.Position, vc.Position - va.Position);
            // Triangles of near-zero area are skipped, so the index count depends on positions.
            if (n.LengthSquared() < 1e-20f) return;
            // Swaps the winding so the face normal agrees with the sum of the vertex normals,
            // which lets callers pass corners in either order.
            if (Vector3.Dot(n, va.Normal + vb.Normal + vc.Normal) < 0) (b, c) = (c, b);
            Indices.Add(a); Indices.Add(b); Indices.Add(c);
        }

        /// <summary>
        /// Adds two pole vertices plus stacks - 1 rings of slices vertices; 8 slices and 5 stacks
        /// give 2 + 4 * 8 = 34.
        /// </summary>
        public void Ellipsoid(Vector3 center, Vector3 radius, Color colour, int slices, int stacks)
        {
            int top = Vertex(center + Vector3.Up * radius.Y, Vector3.Up, colour, new(.5f, 0));
            int bottom = Vertex(center + Vector3.Down * radius.Y, Vector3.Down, colour, new(.5f, 1));
            int first = Vertices.Count;
            for (int stack = 1; stack < stacks; stack++)
            for (int slice = 0; slice < slices; slice++)
            {
                float angle = slice * MathF.Tau / slices, phi = stack * MathF.PI / stacks;
                Vector3 unit = new(MathF.Sin(phi) * MathF.Cos(angle), MathF.Cos(phi), MathF.Sin(phi) * MathF.Sin(angle));
                // Dividing the unit direction by the radii gives the surface gradient, the right
                // normal when the radii differ.
                Vertex(center + unit * radius, Vector3.Normalize(unit / radius), colour, new((float)slice / slices, (float)stack / stacks));
            }
            for (int slice = 0; slice < slices; slice++)
            {
                int next = (slice + 1) % slices;
                Triangle(top, first + slice, first + next);
                // The bottom fan uses the last ring, which starts (stacks - 2) * slices past
                // first.
                Triangle(bottom, first + (stacks - 2) * slices + next, first + (stacks - 2) * slices + slice);
                for (int stack = 0; stack < stacks - 2; stack++)
                {
                    int a = first + stack * slices + slice, b = first + stack * slices + next;
                    Triangle(a, b, b + slices); Triangle(a, b + slices, a + slices);
                }
            }
        }

        /// <summary>
        /// Builds an open frustum of two five-vertex rings with no end caps: 10 vertices and 10
        /// triangles.
        /// </summary>
        public void Tube(Vector3 a, Vector3 b, float radiusA, float radiusB, Color colour)
        {
            Vector3 axis = Vector3.Normalize(b - a);
            // When the axis is nearly vertical, UnitX replaces Up so the cross product does not
            // shrink towards zero.
            Vector3 forward = axis, up = Vector3.Normalize(Vector3.Cross(forward,
                MathF.Abs(forward.Y) > .9f ? Vector3.UnitX : Vector3.Up));
            Vector3 right = Vector3.Cross(axis, up);
            const int slices = 5;
            int first = Vertices.Count;
            for (int ring = 0; ring < 2; ring++)
            for (int slice = 0; slice < slices; slice++)
            {
                float angle = slice * MathF.Tau / slices;
                Vector3 n = up * MathF.Cos(angle) + right * MathF.Sin(angle);
                Vector3 point = (ring == 0 ? a : b) + n * (ring == 0 ? radiusA : radiusB);
                Vertex(point, n, colour, new((float)slice / slices, ring));
            }
            for (int slice = 0; slice < slices; slice++)
            {
                int other = (slice + 1) % slices;
                Triangle(first + slice, first + other, first + other + slices);
                Triangle(first + slice, first + other + slices, first + slice + slices);
            }
        }
    }

    /// <summary>
    /// The model faces +Z. Three ellipsoids along Z form the body. Each side adds a small dark
    /// ellipsoid, a two-segment antenna with a tip ellipsoid, three two-segment legs, and a fore
    /// and a hind wing. Only the wings use non-zero joints.
    /// </summary>
    private static IndependentPalaceMeasuredWildlifeMesh.MeshBuilder BuildButterfly(bool amber)
    {
        MeshBuilder builder = new();
        Color body = amber ? new(65, 49, 28) : new(69, 67, 46);
        Color mottle = amber ? new(106, 77, 38) : new(120, 116, 79);
        builder.Ellipsoid(new(0, -0.0008f, -0.017f), new(0.0034f, 0.0037f, 0.018f), body, 8, 5);
        builder.Ellipsoid(new(0, 0, 0.005f), new(0.0048f, 0.0051f, 0.008f), mottle, 8, 5);
        builder.Ellipsoid(new(0, 0.0008f, 0.016f), new(0.0036f, 0.0035f, 0.0038f), body, 8, 4);
        foreach (int side in new[] { -1, 1 })
        {
            builder.Ellipsoid(new(side * 0.0028f, 0.0014f, 0.0178f), new(0.0015f, 0.0018f, 0.0018f), new(40, 36, 25), 6, 3);
            Vector3 a = new(side * 0.0019f, 0.0022f, 0.018f), b = new(side * 0.0057f, 0.0045f, 0.030f),
                c = new(side * 0.0093f, 0.0056f, 0.036f);
            builder.Tube(a, b, 0.00046f, 0.00033f, body);
            builder.Tube(b, c, 0.00033f, 0.00025f, body);
            builder.Ellipsoid(c, new(0.0008f, 0.00075f, 0.00165f), body, 5, 3);
            for (int i = 0; i < 3; i++)
            {
                // Legs start at Z 0.009, 0.003 and -0.003 and reach out to X ±0.012.
                float z = 0.009f - i * 0.006f;
                Vector3 hip = new(side * 0.003f, -0.002f, z), knee = new(side * (0.0075f + i * 0.001f), -0.006f, z - 0.0025f),
                    tarsus = new(side * 0.012f, -0.01f, z - 0.005f);
                builder.Tube(hip, knee, 0.0004f, 0.0003f, body);
                builder.Tube(knee, tarsus, 0.0003f, 0.00018f, body);
            }
            AddWing(builder, side, false, amber); AddWing(builder, side, true, amber);
        }
        return builder;
    }

    /// <summary>
    /// Each wing face gets a centre vertex at root, four rings interpolated from root towards the
    /// ten-point outline, and four tapered vein triangles.
    /// </summary>
    private static void AddWing(MeshBuilder builder, int side, bool hind, bool amber)
    {
        Vector2[] outline = hind
            ? [new(.004f, -.002f), new(.022f, .005f), new(.050f, -.003f), new(.063f, -.014f),
                new(.065f, -.029f), new(.057f, -.043f), new(.045f, -.051f), new(.031f, -.053f),
                new(.018f, -.044f), new(.010f, -.026f)]
            : [new(.004f, .006f), new(.019f, .034f), new(.041f, .052f), new(.067f, .060f),
                new(.084f, .054f), new(.090f, .038f), new(.082f, .018f), new(.065f, .001f),
                new(.034f, -.010f), new(.009f, -.012f)];
        Vector2 root = hind ? new(.031f, -.021f) : new(.037f, .022f);
        // Joints 1 and 2 are the left and right forewings and 3 and 4 the hind wings, matching the
        // left test in Update.
        int joint = hind ? side < 0 ? 3 : 4 : side < 0 ? 1 : 2;
        Color baseGreen = amber ? new(205, 142, 58) : new(222, 215, 168),
              candy = amber ? new(224, 170, 84) : new(234, 229, 191),
              black = amber ? new(62, 48, 30) : new(101, 94, 64),
              vein = amber ? new(120, 77, 32) : new(168, 159, 109);
        // Face 1 is the top side. Face -1 is the underside, 0.00028 lower, with colours blended
        // 28% towards a fixed tone.
        foreach (int face in new[] { 1, -1 })
        {
            Color SurfaceColour(Color colour) => face == 1 ? colour :
                Color.Lerp(colour, new(168, 159, 112), .28f);
            Vector3 normal = face > 0 ? Vector3.Up : Vector3.Down;
            int centre = builder.Vertex(new(side * root.X, face * .00014f + .0015f, root.Y), normal,
                SurfaceColour(baseGreen), root, joint);
            int ring = builder.Vertices.Count;
            // Rings sit at 50%, 82%, 95% and 100% of the way to the outline; the fan from the
            // centre covers the inner half.
            float[] wingProgress = [.5f, .82f, .95f, 1f];
            for (int row = 0; row < wingProgress.Length; row++)
            {
                float t = wingProgress[row];
                for (int vertex = 0; vertex < outline.Length; vertex++)
                {
                    Vector2 ordinary = Vector2.Lerp(root, outline[vertex], t);
                    // The amber variant shortens the wing along Z by 9%.
                    if (amber) ordinary.Y *= .91f;
                    // The edge row is black and row 2 is 44% of the way to black. Row 2 has spots
                    // at outline vertices 3 and 5, plus 7 on hind wings. Plain forewings darken
                    // vertices 3 to 5 from row 1 outwards.
                    Color colour = row == 3 ? black : (row == 2 ? Color.Lerp(baseGreen, black, .44f) : baseGreen);
                    if (row == 2 && (vertex is 3 or 5 || hind && vertex is 7))
                        colour = candy;
                    if (!amber && !hind && row >= 1 && vertex is >= 3 and <= 5)
                        colour = Color.Lerp(colour, black, .55f);
                    // Example: t = 0.5 gives a lift of 0.001125 and t = 1 gives 0, so the wing
                    // curves down from the centre at 0.0015 to a flat edge.
                    float lift = .0015f * (1 - t * t);
                    builder.Vertex(new(side * ordinary.X, lift + face * .00014f, ordinary.Y), normal,
                        SurfaceColour(colour), ordinary, joint);
                }
            }
            for (int vertex = 0; vertex < outline.Length; vertex++)
            {
                int next = (vertex + 1) % outline.Length;
                builder.Triangle(centre, ring + vertex, ring + next);
                for (int row = 0; row < wingProgress.Length - 1; row++)
                {
                    int a = ring + row * outline.Length + vertex, b = ring + row * outline.Length + next;
                    int c = b + outline.Length, d = a + outline.Length;
                    builder.Triangle(a, b, c); builder.Triangle(a, c, d);
                }
            }
            // Veins run towards every second outline vertex: 2, 4, 6 and 8. Each starts 72% of the
            // way from root towards the hinge point and ends 89% of the way towards its outline
            // vertex.
            for (int vertex = 2; vertex <= 8; vertex += 2)
            {
                Vector2 from = Vector2.Lerp(root, new(HingeX, 0), .72f), next = Vector2.Lerp(root, outline[vertex], .89f);
                if (amber) { from.Y *= .91f; next.Y *= .91f; }
                // side2 is a perpendicular half-width of 0.00027, so each vein tapers from 0.00054
                // wide to a point.
                Vector2 d = Vector2.Normalize(next - from), side2 = new Vector2(-d.Y, d.X) * .00027f;
                // Heights are offset by face, so each side gets its own vein. They fall from
                // 0.0011 at the start to 0.0003 at the tip, following the wing's downward curve.
                float easyY = face * .00022f + .0011f, hardY = face * .00022f + .0003f;
                int s0 = builder.Vertex(new(side * (from.X - side2.X), easyY, from.Y - side2.Y), normal,
                    SurfaceColour(vein), from, joint);
                int s1 = builder.Vertex(new(side * (from.X + side2.X), easyY, from.Y + side2.Y), normal,
                    SurfaceColour(vein), from, joint);
                int e = builder.Vertex(new(side * next.X, hardY, next.Y), normal, SurfaceColour(vein), next, joint);
                builder.Triangle(s0, s1, e);
            }
        }
    }
}
