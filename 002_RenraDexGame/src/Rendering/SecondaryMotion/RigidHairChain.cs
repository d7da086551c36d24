/*
 * Drives a 32-guide rigid hair chain from an attachment matrix and loads the per-model data the
 * chain needs. RigidHairMotionAsset.Attach checks a strict JSON description against a loaded model
 * and stores its guides and per-vertex bindings, keyed weakly by that model. Matches checks that
 * data against a body and socket, and Pack turns the bindings into GPU vertices that index guides
 * by ring. RigidHairChain.Advance then fills 32 guide offsets each frame, either from a live
 * solver or from cached motion. It falls back to zero offsets on any jump, mode change or unusable
 * attachment.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.Rendering.SecondaryMotion;

/// <summary>One bounded rigid chain for one attached accessory; it never borrows state from another item.</summary>
internal sealed class RigidHairChain
{
    private readonly Vector3[] _guides;
    private readonly float _maximum;
    /// <summary>
    /// Four rings of eight guides; guide g belongs to ring g / 8.
    /// </summary>
    private readonly Vector3[] _targets = new Vector3[32];
    private readonly Vector3[] _offsets = new Vector3[32];
    private readonly HairGuideSolver _solver = new();
    /// <summary>
    /// _ready means the stored translation, scale, mode and action from the last frame can be
    /// compared against.
    /// </summary>
    private bool _ready, _live;
    private Vector3 _translation;
    private double _time;
    private float _scale;
    // Authoring motions differ by action, so changing actions must use a new deterministic clock.
    private string? _action;
    internal ReadOnlySpan<Vector3> Offsets => _offsets;
    internal long GuideTransforms { get; private set; }
    internal int Resets { get; private set; }

    internal RigidHairChain(Vector3[] guides, float maximum)
    {
        if (guides.Length != _targets.Length || maximum <= 0 || maximum > .025f || !float.IsFinite(maximum)) throw new ArgumentException("Invalid rigid guide envelope.");
        foreach (var guide in guides) if (!HairGuideSolver.Finite(guide)) throw new ArgumentException("Nonfinite rigid guide.");
        _guides = guides;
        _maximum = maximum;
        _ = HairCachedMotion.ResidentBytes;
    }
    /// <summary>
    /// Zeroes the offsets and solver state, so no displacement shows until a later frame passes
    /// every continuity check in Advance.
    /// </summary>
    internal void Reset() { _solver.Reset(); _ready = false; _time = 0; Array.Clear(_offsets); Resets++; }
    internal bool Advance(float seconds, Matrix attachment, bool live, string action)
    {
        if (!float.IsFinite(seconds) || seconds < 0 || !TryPhysicsTransform(attachment, out var physics, out var scale)) { Reset(); return false; }
        var t = physics.Translation;
        // Any large change restarts from rest: a live/cached switch, a frame over 0.1 s, a new
        // action, scale drift over 0.001, or a move farther than max(0.1, 20 × seconds), e.g.
        // 0.333 for a 1/60 s frame. The frame then reports zero offsets but still returns true.
        if (!_ready || _live != live || seconds > .1f || _action != action ||
            MathF.Abs(_scale - scale) > .001f || Vector3.Distance(t, _translation) > MathF.Max(.1f, seconds * 20)) { Reset(); _ready = true; }
        else
        {
            // The clock wraps at 4000 s.
            _time = (_time + seconds) % 4000;
            if (live)
            {
                // Live mode moves the authored guides into the solver's space through the
                // scale-free physics transform on every frame.
                for (var g = 0; g < 32; g++) _targets[g] = Vector3.Transform(_guides[g], physics);
                GuideTransforms += 32;
                // The third argument oscillates with _time at different rates on X and Z.
                _solver.Advance(seconds, _targets, new(
                    MathF.Sin((float)_time * 1.57f) * .35f,
                    0, MathF.Cos((float)_time * 2.13f) *
                    .2f));
                var inverse = Matrix.Invert(physics);
                // Solver offsets are rotated back into the attachment frame and limited per ring.
                // Integer g / 8 gives rings 0 to 3 and limits of 0, 1/3, 2/3 and all of _maximum,
                // so ring 0 stays pinned; e.g. a maximum of 0.024 lets ring 1 move 0.008.
                for (var g = 0; g < 32; g++)
                    _offsets[g] = HairGuideSolver.Limit(Vector3.TransformNormal(_solver.Offsets[g], inverse), _maximum * (g / 8) / 3f);
            }
            else
            {
                // Cached mode samples motion for the action, then collapses each ring to its
                // average so its eight guides move as one point, under the same per-ring limits.
                HairCachedMotion.Sample(_time, action, _offsets);
                for (var ring = 0; ring < 4; ring++)
                {
                    var average = Vector3.Zero;
                    for (var guide = 0; guide < 8; guide++) average += _offsets[ring * 8 + guide] / 8f;
                    average = HairGuideSolver.Limit(average, _maximum * ring / 3f);
                    for (var guide = 0; guide < 8; guide++) _offsets[ring * 8 + guide] = average;
                }
            }
        }
        // State is stored on both paths, including after a reset, so the next call compares
        // against this frame.
        _translation = t; _scale = scale; _live = live; _action = action; return true;
    }
    /// <summary>
    /// Accepts only an affine matrix with uniform scale (axis lengths equal within 0.1%) and
    /// perpendicular, right-handed axes, and rebuilds it with unit axes.
    /// </summary>
    private static bool TryPhysicsTransform(Matrix value, out Matrix result, out float scale)
    {
        result = Matrix.Identity; scale = 0;
        var right = new Vector3(value.M11, value.M12, value.M13);
        var up = new Vector3(value.M21, value.M22, value.M23);
        var forward = new Vector3(value.M31, value.M32, value.M33);
        if (!HairGuideSolver.Finite(right) || !HairGuideSolver.Finite(up) || !HairGuideSolver.Finite(forward) ||
            !HairGuideSolver.Finite(value.Translation) || !float.IsFinite(value.M14) || !float.IsFinite(value.M24) || !float.IsFinite(value.M34) || !float.IsFinite(value.M44) ||
            MathF.Abs(value.M14) > 1e-5f || MathF.Abs(value.M24) > 1e-5f || MathF.Abs(value.M34) > 1e-5f || MathF.Abs(value.M44 - 1) > 1e-5f) return false;
        scale = right.Length();
        if (scale < 1e-6f || MathF.Abs(up.Length() - scale) > scale * .001f ||
            MathF.Abs(forward.Length() - scale) > scale * .001f) return false;
        right /= scale; up /= scale; forward /= scale;
        if (MathF.Abs(Vector3.Dot(right, up)) > .001f || MathF.Abs(Vector3.Dot(right, forward)) > .001f ||
            MathF.Abs(Vector3.Dot(up, forward)) > .001f || Vector3.Dot(Vector3.Cross(right, up), forward) < .999f) return false;
        // Translation is divided by the scale as well, to match the normalized axes; the scale
        // itself is returned for the reset check.
        var translation = value.Translation / scale;
        result = new(right.X, right.Y, right.Z, 0, up.X, up.Y, up.Z, 0, forward.X, forward.Y, forward.Z, 0,
            translation.X, translation.Y, translation.Z, 1);
        return true;
    }
}

internal sealed class RigidHairMotionAsset
{
    /// <summary>
    /// ConditionalWeakTable lets an asset live as long as its model without keeping the model
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedModel, RigidHairMotionAsset> Assets = new();
    internal readonly Dictionary<LoadedMesh, Binding[]> Bindings = [];
    internal required float ArcLength;
    internal required Vector3[] Guides;
    internal required string BodyHash, BodyProfile, Socket;
    internal required float Maximum;
    internal static RigidHairMotionAsset? For(LoadedModel model) => Assets.TryGetValue(model, out var asset) ? asset : null;
    /// <summary>
    /// One row per source vertex, read from seven little-endian floats.
    /// </summary>
    internal readonly record struct Binding(int Ring, float Fraction, float Freedom, float Derivative, Vector3 Gradient);
    internal static void Attach(LoadedModel model, ReadOnlySpan<byte> bytes, string sourceHash)
    {
        // The payload is limited to 1 MiB, and only unskinned models of the modern source format
        // qualify.
        if (bytes.Length <= 0 || bytes.Length > 1048576 ||
            model.Skeleton != null || model.SourceFormat != ModelSourceFormat.Modern) throw Bad("Rigid hair requires a bounded modern unskinned model.");
        using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 12 });
        var root = document.RootElement;
        // The top level must have exactly these keys, none missing, unknown or repeated.
        Fields(root, "format", "schemaVersion", "modelSha256", "bodySha256", "bodyProfile", "socket", "guides", "arcLength", "maximumDisplacement", "meshes");
        if (Text(root, "format") != "forge-rigid-hair-motion" || root.GetProperty("schemaVersion").GetInt32() != 1 || !Text(root, "modelSha256").Equals(sourceHash, StringComparison.OrdinalIgnoreCase))
            throw Bad("Rigid hair schema/source differs.");
        var bodyHash = Text(root, "bodySha256");
        // Must be exactly 64 hexadecimal characters.
        if (bodyHash.Length != 64 || bodyHash.Any(c => !Uri.IsHexDigit(c))) throw Bad("Invalid body hash.");
        var arcLength = Number(root.GetProperty("arcLength"));
        var maximum = Number(root.GetProperty("maximumDisplacement"));
        if (arcLength < .05f || arcLength > 1f || maximum <= 0 || maximum > .025f) throw Bad("Invalid chain envelope.");
        var guideArray = root.GetProperty("guides");
        if (guideArray.ValueKind != JsonValueKind.Array || guideArray.GetArrayLength() != 32) throw Bad("Exactly32 authored guides required.");
        var guides = guideArray.EnumerateArray().Select(Vector).ToArray();
        // Each guide must equal the first guide of its ring, so the 32 entries hold four distinct
        // points, one per ring, each within unit length.
        for (var i = 0; i < 32; i++) if (guides[i].Length() > 1f || guides[i] != guides[i / 8 * 8]) throw Bad("One explicit longitudinal chain required.");
        // Consecutive ring points must lie 0.005 to 0.5 apart.
        for (var i = 8; i < 32; i += 8)
        {
            var d = Vector3.Distance(guides[i], guides[i - 8]);
            if (d < .005f || d > .5f) throw Bad("Invalid chain segment.");
        }
        var asset = new RigidHairMotionAsset { Guides = guides, BodyHash = bodyHash, BodyProfile = Text(root, "bodyProfile"), Socket = Text(root, "socket"), Maximum = maximum, ArcLength = arcLength };
        var meshes = root.GetProperty("meshes"); if (meshes.ValueKind != JsonValueKind.Array || meshes.GetArrayLength() is < 1 or > 4) throw Bad("Invalid rigid primitive count.");
        foreach (var item in meshes.EnumerateArray())
        {
            Fields(item, "node", "primitive", "vertexCount", "role", "bindings");
            var node = Text(item, "node"); var role = Text(item, "role"); var primitive = item.GetProperty("primitive").GetInt32();
            // Each entry must name exactly one model mesh by source node name and primitive index.
            var matches = model.Meshes.Where(m => m.SourceNodeName == node && m.PrimitiveIndex == primitive).ToArray();
            if (matches.Length != 1 || role is not ("chain" or "terminal-follower")) throw Bad("Unknown rigid primitive/role.");
            var mesh = matches[0]; ModernWardrobeAssembly.ValidateRigidMesh(mesh);
            var count = mesh.SourceVertices.Length; if (count != item.GetProperty("vertexCount").GetInt32()) throw Bad("Rigid source count differs.");
            // Bindings are base64 with 28 bytes per vertex: ring, fraction, freedom, derivative
            // and gradient X, Y, Z; checked multiplication throws on overflow.
            var raw = Convert.FromBase64String(Text(item, "bindings")); if (raw.Length != checked(count * 28)) throw Bad("Rigid binding byte count differs.");
            var rows = new Binding[count]; var weighted = 0;
            for (var i = 0; i < count; i++)
            {
                var r = raw.AsSpan(i * 28, 28);
                var ring = Read(r, 0); var f = Read(r, 4); var free = Read(r, 8); var derivative = Read(r, 12);
                var gradient = new Vector3(Read(r, 16), Read(r, 20), Read(r, 24));
                // Ring must be a whole number from 0 to 2, so Pack's next-ring lane stays within
                // the 32 guides; a fixed row (freedom 0) must have zero derivative.
                if (ring != (int)ring || ring is < 0 or > 2 || f is < 0 or > 1 || free is < 0 or > 1 ||
                    derivative is < 0 or > 100 || gradient.Length() > 100f ||
                    (free == 0 && derivative != 0)) throw Bad("Invalid rigid binding values.");
                // Terminal-follower rows carry no gradient or derivative, and any free row must be
                // fully free at fraction 1 of ring 2.
                if (role == "terminal-follower" && (gradient != Vector3.Zero || derivative != 0 || (free != 0 && (ring != 2 || f != 1 || free != 1)))) throw Bad("A rigid terminal may only translate with the final guide.");
                if (free > 0) weighted++; rows[i] = new((int)ring, f, free, derivative, gradient);
            }
            // Every mesh needs both fixed and free rows and may appear only once.
            if (weighted == 0 || weighted == count || !asset.Bindings.TryAdd(mesh, rows)) throw Bad("Rigid primitive needs explicit fixed/free rows without duplicates.");
        }
        // This check runs only after full parsing, so a second attach to the same model throws and
        // leaves the first asset in place.
        if (Assets.TryGetValue(model, out _)) throw Bad("Rigid motion already attached.");
        Assets.Add(model, asset);
    }
    /// <summary>
    /// Requires the body's manifest hash, profile and socket to match, the joint to be the bone
    /// named head, an identity socket transform, and every bound mesh to be in the group.
    /// </summary>
    internal bool Matches(LoadedModel body, string profile, ModernEquipmentRigidGroup group) => body.ModernManifest?.Model.Sha256.Equals(BodyHash, StringComparison.OrdinalIgnoreCase) == true &&
        profile == BodyProfile && group.Socket == Socket && body.Skeleton!.Bones[group.JointIndex].Name == "head" && group.SocketLocalTransform == Matrix.Identity && Bindings.Keys.All(mesh => group.Meshes.Contains(mesh));
    internal HairGpuVertex[] Pack(LoadedMesh mesh)
    {
        var rows = Bindings[mesh]; var output = new HairGpuVertex[rows.Length];
        for (var i = 0; i < output.Length; i++)
        {
            // Each vertex names its ring's first guide twice and the next ring's first guide
            // twice; e.g. ring 1 gives indices 8, 8, 16, 16.
            var s = mesh.SourceVertices[i]; var b = rows[i]; var first = b.Ring * 8; int[] lanes = [first, first, first + 8, first + 8];
            output[i] = new HairGpuVertex
            {
                Skin = new ModernSkin8Vertex { Position = s.Position, Normal = s.Normal, TextureCoordinate = s.TextureCoordinate },
                GuideIndices = new(lanes[0], lanes[1], lanes[2], lanes[3]), GuideBlend = new(0, b.Fraction, b.Freedom, 3f / ArcLength),
                FreedomDerivative = b.Derivative, SpatialGradient = new(b.Gradient, 2)
            };
        }
        return output;
    }
    /// <summary>
    /// Read and Number both throw on NaN or infinity.
    /// </summary>
    private static float Read(ReadOnlySpan<byte> row, int offset) { var v = BinaryPrimitives.ReadSingleLittleEndian(row[offset..]); if (!float.IsFinite(v)) throw Bad("Nonfinite rigid binding."); return v; }
    private static float Number(JsonElement e) { var v = e.GetSingle(); if (!float.IsFinite(v)) throw Bad("Nonfinite rigid value."); return v; }
    private static Vector3 Vector(JsonElement e) { if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() != 3) throw Bad("Invalid rigid vector."); return new(Number(e[0]), Number(e[1]), Number(e[2])); }
    /// <summary>
    /// Strings must be non-empty and at most 256 characters, or at most 1048576 for the bindings
    /// field.
    /// </summary>
    private static string Text(JsonElement e, string name) { var v = e.GetProperty(name).GetString(); var max = name == "bindings" ? 1048576 : 256; if (string.IsNullOrEmpty(v) || v.Length > max) throw Bad("Invalid rigid text."); return v; }
    /// <summary>
    /// Any key not in names, any repeated key or any missing name throws.
    /// </summary>
    private static void Fields(JsonElement e, params string[] names) { if (e.ValueKind != JsonValueKind.Object) throw Bad("Expected rigid object."); var seen = new HashSet<string>(); foreach (var p in e.EnumerateObject()) if (!names.Contains(p.Name) || !seen.Add(p.Name)) throw Bad("Unknown/duplicate rigid field."); if (seen.Count != names.Length) throw Bad("Missing rigid field."); }
    private static InvalidDataException Bad(string text) => new(text);
}
