/*
 * Validates an authored cloth contact surface from JSON, then turns it into skinned vertex
 * positions and TriangleSurface instances. Parse checks the payload size and every property
 * against the expected hashes, skeleton joint names and collision group. It reads positions,
 * triangles and per-vertex skin influences, and requires those influences to rebuild each
 * reference vertex. Each frame, Evaluate blends the stored bind positions through a joint palette
 * and a world matrix. CreateSurface builds a surface over the reference pose, while
 * CreateMarginSurface builds one over a caller's posed positions with a contact band inside the
 * authored thickness.
 */
using Microsoft.Xna.Framework;
using System.Text;
using System.Text.Json;

namespace RenraDex.Game.Rendering.Cloth;

internal sealed class PaidSurfaceAsset
{
    /// <summary>
    /// One skin influence: a joint index into the palette, a blend weight in (0, 1], and the
    /// position that palette[Joint] transforms for this influence.
    /// </summary>
    internal readonly record struct Influence(int Joint, float Weight, Vector3 BindPosition);
    internal const int MaximumVertices = 6144;
    internal const int MaximumTriangles = 12288;
    private readonly Vector3[] positions;
    private readonly SurfaceFace[] faces;
    /// <summary>
    /// Per-vertex influence lists, indexed like positions. Parse guarantees 1 to 64 entries per
    /// vertex, with distinct joints and weights summing to 1.
    /// </summary>
    private readonly Influence[][] anchors;
    private readonly float thickness;
    /// <summary>
    /// Number of joint names the asset was validated against. Evaluate requires a palette of
    /// exactly this length.
    /// </summary>
    private readonly int jointCount;
    private PaidSurfaceAsset(
        Vector3[] positions,
        SurfaceFace[] faces,
        Influence[][] anchors,
        float thickness,
        int jointCount)
    {
        this.positions = positions;
        this.faces = faces;
        this.anchors = anchors;
        this.thickness = thickness;
        this.jointCount = jointCount;
    }
    internal int VertexCount => positions.Length;
    internal int TriangleCount => faces.Length;
    internal float Thickness => thickness;
    internal ReadOnlySpan<Vector3> ReferencePositions => positions;

    internal static PaidSurfaceAsset Parse(
        string json,
        string modelSha256,
        string bodySha256,
        string[] joints,
        string group)
    {
        // The limit applies to the UTF-8 byte size, so a string with fewer than 4 MiB characters
        // can still be rejected when it holds multi-byte characters.
        if (Encoding.UTF8.GetByteCount(json) > 4 * 1024 * 1024)
            throw new ArgumentException("Private surface payload exceeds 4 MiB");
        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        Keys(root, [
            "schemaVersion", "format", "modelSha256", "bodySha256", "jointNames",
            "collisionGroup", "thicknessM", "positions", "triangles", "anchors"]);
        if (root.GetProperty("schemaVersion").GetInt32() != 1 ||
            root.GetProperty("format").GetString() !=
                "paid-open-triangles-v1")
            throw new ArgumentException("Unsupported private surface format");
        if (!Hash(root.GetProperty("modelSha256").GetString(), modelSha256) ||
            !Hash(root.GetProperty("bodySha256").GetString(), bodySha256))
            throw new ArgumentException(
                "Surface model or body authentication mismatch");
        JsonElement names = root.GetProperty("jointNames");
        // Joint names must match the caller's skeleton in count (1 to 4096) and in order, because
        // anchor joint indices refer to positions in this list.
        if (joints.Length < 1 || joints.Length > 4096 ||
            names.GetArrayLength() != joints.Length)
            throw new ArgumentException("Surface skeleton count mismatch");
        for (int i = 0; i < joints.Length; i++)
            if (names[i].GetString() != joints[i])
                throw new ArgumentException(
                    "Surface skeleton name mismatch");
        if (string.IsNullOrEmpty(group) || group.Length > 128 ||
            root.GetProperty("collisionGroup").GetString() != group)
            throw new ArgumentException("Surface collision group mismatch");
        float surfaceThickness = root.GetProperty("thicknessM").GetSingle();
        // Thickness must be finite and within [0, 0.05]. CreateMarginSurface later caps its outer
        // margin at this value.
        if (!float.IsFinite(surfaceThickness) ||
            surfaceThickness < 0 || surfaceThickness > 0.05f)
            throw new ArgumentException("Invalid surface contact thickness");

        JsonElement rawPositions = root.GetProperty("positions");
        int vertexCount = rawPositions.GetArrayLength();
        if (vertexCount < 3 || vertexCount > MaximumVertices)
            throw new ArgumentException("Surface vertex count exceeds supported bounds");
        Vector3[] vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++)
            vertices[i] = Point(rawPositions[i]);

        JsonElement rawFaces = root.GetProperty("triangles");
        int faceCount = rawFaces.GetArrayLength();
        if (faceCount < 1 || faceCount > MaximumTriangles)
            throw new ArgumentException("Surface face count exceeds supported bounds");
        SurfaceFace[] surfaceFaces = new SurfaceFace[faceCount];
        for (int i = 0; i < faceCount; i++)
        {
            JsonElement face = rawFaces[i];
            if (face.GetArrayLength() != 3)
                throw new ArgumentException("Surface triangle must contain three indices");
            int a = face[0].GetInt32(), b = face[1].GetInt32(), c = face[2].GetInt32();
            // Rejects out-of-range indices and faces that repeat a vertex.
            if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount ||
                a == b || a == c || b == c)
                throw new ArgumentException("Invalid surface triangle indices");
            surfaceFaces[i] = new SurfaceFace(a, b, c);
        }

        JsonElement rawAnchors = root.GetProperty("anchors");
        if (rawAnchors.GetArrayLength() != vertexCount)
            throw new ArgumentException("One source moment anchor is required per vertex");
        Influence[][] sourceAnchors = new Influence[vertexCount][];
        for (int v = 0; v < vertexCount; v++)
        {
            JsonElement vertexAnchors = rawAnchors[v];
            int influences = vertexAnchors.GetArrayLength();
            if (influences < 1 || influences > 64)
                throw new ArgumentException("Surface influences exceed bounds");
            sourceAnchors[v] = new Influence[influences];
            HashSet<int> seen = new(); double weightSum = 0;
            Vector3 recoveredBind = Vector3.Zero;
            for (int i = 0; i < influences; i++)
            {
                JsonElement influence = vertexAnchors[i];
                Keys(influence, ["joint", "boneName", "weight", "bindPosition"]);
                int joint = influence.GetProperty("joint").GetInt32();
                float weight = influence.GetProperty("weight").GetSingle();
                // Each joint may appear once per vertex. Its boneName must equal the skeleton name
                // at that index, which cross-checks the index against the name.
                if (joint < 0 || joint >= joints.Length || !seen.Add(joint) ||
                    influence.GetProperty("boneName").GetString() != joints[joint])
                    throw new ArgumentException("Invalid or duplicate surface joint");
                if (!float.IsFinite(weight) || weight <= 0 || weight > 1)
                    throw new ArgumentException("Invalid surface weight");
                Vector3 bind = Point(influence.GetProperty("bindPosition"));
                sourceAnchors[v][i] = new Influence(joint, weight, bind);
                weightSum += weight;
                recoveredBind += bind * weight;
            }
            // The weighted bind positions must land on the reference vertex within 2e-6. Example:
            // weights 0.25 and 0.75 with binds (0,0,0) and (4,0,0) recover (3,0,0), so the vertex
            // must be (3,0,0) within that tolerance. This is also what Evaluate returns under
            // identity palette and world matrices.
            if (Math.Abs(weightSum - 1) > 1e-5 ||
                Vector3.Distance(recoveredBind, vertices[v]) > 2e-6f)
                throw new ArgumentException(
                    "Surface bind moments do not reconstruct authenticated reference position");
        }
        PaidSurfaceAsset result = new(
            vertices, surfaceFaces, sourceAnchors, surfaceThickness, joints.Length);
        // Construct the runtime topology once during content validation so an
        // unsupported mesh is rejected while parsing.
        result.CreateSurface();
        return result;

        // Both strings must be 64 characters long, and the authored one must be all hex digits.
        // The comparison ignores letter case, so upper- and lower-case digests match.
        static bool Hash(string? actual, string expected) =>
            actual?.Length == 64 && expected.Length == 64 &&
            actual.All(Uri.IsHexDigit) &&
            string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        // Requires an object whose property names are exactly the given set. An unknown or
        // repeated name throws inside the loop, and a count short of names.Length afterwards means
        // a property is missing.
        static void Keys(JsonElement value, params string[] names)
        {
            if (value.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("Surface object expected");
            HashSet<string> observed = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
                if (!observed.Add(property.Name) || !Array.Exists(names, name => name == property.Name))
                    throw new ArgumentException(
                        "Unknown or duplicate private surface property");
            if (observed.Count != names.Length)
                throw new ArgumentException(
                    "Missing private surface property");
        }
        // Reads a three-number array as a vector and rejects NaN or infinite components.
        static Vector3 Point(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new ArgumentException("Surface point must contain xyz");
            Vector3 point = new(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle());
            if (!Finite(point)) throw new ArgumentException("Nonfinite surface point");
            return point;
        }
    }
    private static bool Finite(Vector3 p) =>
        float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
    private static bool Finite(Matrix m) =>
        float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
        float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
        float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
        float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);

    internal void Evaluate(ReadOnlySpan<Matrix> palette, Matrix world, Span<Vector3> output)
    {
        // Dimension and finiteness checks run before any output is written, so a bad palette or
        // world matrix leaves the span untouched. A nonfinite result partway through the loop can
        // still leave earlier vertices written.
        if (palette.Length != jointCount || output.Length != positions.Length || !Finite(world))
            throw new ArgumentException("Surface pose dimensions or world transform invalid");
        foreach (Matrix matrix in palette)
            if (!Finite(matrix)) throw new ArgumentException("Nonfinite surface skin matrix");
        for (int v = 0; v < positions.Length; v++)
        {
            Vector3 position = Vector3.Zero;
            // Linear blend: each influence's bind position goes through its joint matrix and is
            // scaled by its weight, and the summed position is then taken to world space.
            foreach (Influence influence in anchors[v])
                position += Vector3.Transform(influence.BindPosition, palette[influence.Joint]) * influence.Weight;
            position = Vector3.Transform(position, world);
            if (!Finite(position)) throw new ArgumentException("Surface skinning overflow");
            output[v] = position;
        }
    }

    /// <summary>
    /// Uses the reference positions for both pose arguments and the authored thickness, and passes
    /// null where CreateMarginSurface passes its lower bound. Parse calls this once to check the
    /// topology.
    /// </summary>
    internal TriangleSurface CreateSurface() =>
        new(positions, positions, faces, thickness,
            96,
            1000000,
            null);

    internal TriangleSurface CreateMarginSurface(
        Vector3[] posedPositions,
        float from,
        float to)
    {
        // Requires 0 <= from <= to <= Thickness. The value of to replaces the authored thickness
        // and from is passed as the extra bound, both over the same posed array.
        if (posedPositions.Length != positions.Length ||
            from < 0 || to > thickness || from > to)
            throw new ArgumentException("Invalid authored contact margin preparation");
        return new(
            posedPositions, posedPositions, faces, to,
            96,
            1000000,
            from);
    }
}
